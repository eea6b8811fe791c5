/*
 * Fallback tracker with priority 0 that follows the workspace registry. It starts with the last
 * registered workspace and switches to each newly added one. When its current workspace is
 * removed, it falls back to the last remaining workspace, or to null if none remain.
 */
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;

namespace JetBrains.dotCover.Ide.Core.Workspaces.Model
{
  [ShellComponent]
  internal class DefaultPrioritizedActiveWorkspaceTracker : PrioritizedActiveWorkspaceTrackerBase
  {
    public DefaultPrioritizedActiveWorkspaceTracker(Lifetime lifetime, IActiveWorkspaceTracker activeWorkspaceTracker, IWorkspacesRegistry workspacesRegistry) : base(lifetime, activeWorkspaceTracker)
    {
      ActiveWorkspace.Value = workspacesRegistry.Workspaces.LastOrDefault();

      workspacesRegistry.Workspaces.AddRemove.Advise_NoAcknowledgement(lifetime, args =>
      {
        if (args.IsAdding)
          ActiveWorkspace.Value = args.Value;
        else if (ActiveWorkspace.Value == args.Value)
          ActiveWorkspace.Value = args.Collection.LastOrDefault();
      });
    }

    /// <summary>
    /// Any registered tracker with a higher priority and a non-null workspace overrides this one.
    /// </summary>
    public override int Priority => 0;
  }
}
