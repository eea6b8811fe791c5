/*
 * Accepts prioritized trackers, each registered for a lifetime, and exposes the active workspace
 * as an observable property.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace;

namespace JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface
{
  public interface IActiveWorkspaceTracker
  {
    void RegisterPrioritizedTracker(Lifetime lifetime, IPrioritizedActiveWorkspaceTracker prioritizedTracker);

    IProperty<IWorkspace> ActiveWorkspace { get; }
  }
}
