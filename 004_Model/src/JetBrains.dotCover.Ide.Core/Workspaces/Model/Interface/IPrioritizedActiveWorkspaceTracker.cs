/*
 * A source of the active workspace, with an integer priority and an observable workspace property.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace;

namespace JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface
{
  public interface IPrioritizedActiveWorkspaceTracker
  {
    int Priority { get; }

    IProperty<IWorkspace> ActiveWorkspace { get; }
  }
}
