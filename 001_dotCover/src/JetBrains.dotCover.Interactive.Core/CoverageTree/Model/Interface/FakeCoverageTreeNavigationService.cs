/*
 * A navigation service that never locates anything: every call returns an already completed task
 * holding false, whatever node or window context is passed.
 */
using System.Threading.Tasks;

using JetBrains.Application.Threading.Tasks;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;

namespace JetBrains.dotCover.Interactive.Core.CoverageTree.Model.Interface
{
  [SnapshotClientModelComponent]
  public class FakeCoverageTreeNavigationService : ICoverageTreeNavigationService
  {
    public Task<bool> TryLocateCoverageNodeInCodeAsync(CoverageNodeId nodeId, PopupWindowContextSource windowContext)
    {
      return TaskEx.FromResult(false);
    }
  }
}
