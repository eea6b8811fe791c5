/*
 * Connects the injected path mapping root consumer to the PathMappingRootProvider as soon as it is
 * constructed, for the lifetime it is given. Any null argument throws ArgumentNullException.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.PathMapping;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.PathMapping
{
  [SnapshotClientModelComponent]
  internal class PathMappingRootConsumerRegistrar
  {
    public PathMappingRootConsumerRegistrar(
      [NotNull] Lifetime lifetime,
      [NotNull] PathMappingRootProvider pathMappingRootProvider,
      [NotNull] IPathMappingRootConsumer pathMappingRootConsumer)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (pathMappingRootProvider == null) throw new ArgumentNullException("pathMappingRootProvider");
      if (pathMappingRootConsumer == null) throw new ArgumentNullException("pathMappingRootConsumer");

      // The consumer stays registered until this lifetime ends and gets the current root right
      // away if one is already known.
      pathMappingRootProvider.RegisterPathMappingRootConsumer(lifetime, pathMappingRootConsumer);
    }
  }
}
