/*
 * Keeps a map from project id to assembly name for the current solution and exposes the names as a
 * copied list. The map is built lazily on the first read of AssemblyNames, under the shell read
 * lock, by walking the solution tree. After that, project removal and change events keep it
 * current and are forwarded to AssemblyNamesChanged. Until AssemblyNames is read, no change events
 * are forwarded, because those subscriptions are made inside the lazy factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.SolutionBasedCoverageTree;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.Filtering.Model
{
  [SolutionComponent]
  public class SolutionAssemblyNamesTracker : ISolutionAssemblyNamesTracker
  {
    [NotNull] private readonly Lazy<IReadOnlyDictionary<string, string>> myProjectIdToAssemblyNameMap;

    public SolutionAssemblyNamesTracker(
      Lifetime lifetime, [NotNull] ISolutionStructureProvider solutionStructureProvider, 
      [NotNull] IShellLocks shellLocks, [NotNull] ILogger logger)
    {
      AssemblyNamesChanged = new SimpleSignal(lifetime, "SolutionAssemblyNamesTracker.AssemblyNamesChanged");
      
      myProjectIdToAssemblyNameMap = new Lazy<IReadOnlyDictionary<string, string>>(() =>
        {
          using (shellLocks.UsingReadLock())
          {
            var result = new Dictionary<string, string>();

            logger.Verbose("Looking for assembly names in solution");
            solutionStructureProvider.TraverseSolutionTree(EmptyAction<SolutionFolderNode>.Instance,
              (ProjectNode projectNode) => { result[projectNode.Id] = projectNode.AssemblyName; });
            logger.Verbose("Found {0} assembly names", result.Count);

            solutionStructureProvider.ProjectNodeRemoved.Advise(lifetime,
              id => { result.Remove(id); });

            solutionStructureProvider.ProjectNodeChanged.Advise(lifetime,
              args =>
              {
                // A changed project may carry a new id, so the old key is dropped to avoid listing
                // it twice; for example, a project moving from id A to id B removes A and then
                // stores its name under B.
                if (args.Id != args.Node.Id)
                  result.Remove(args.Id);

                result[args.Node.Id] = args.Node.AssemblyName;
              });

            solutionStructureProvider.ProjectNodeRemoved.FlowInto(lifetime, AssemblyNamesChanged);
            solutionStructureProvider.ProjectNodeChanged.FlowInto(lifetime, AssemblyNamesChanged);

            return result;
          }
        });
    }

    public IEnumerable<string> AssemblyNames
    {
      // ToList takes a snapshot, so callers are unaffected by later event-driven updates to the
      // live map.
      get { return myProjectIdToAssemblyNameMap.Value.Values.ToList(); }
    }

    public ISimpleSignal AssemblyNamesChanged { get; }
  }
}
