/*
 * Contract for locating a coverage tree node in code asynchronously; the task's boolean reports
 * the outcome.
 */
using System.Threading.Tasks;

using JetBrains.Application.UI.PopupLayout;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;

namespace JetBrains.dotCover.Interactive.Core.CoverageTree.Model.Interface
{
  public interface ICoverageTreeNavigationService
  {
    Task<bool> TryLocateCoverageNodeInCodeAsync(CoverageNodeId nodeId, PopupWindowContextSource windowContext);
  }
}
