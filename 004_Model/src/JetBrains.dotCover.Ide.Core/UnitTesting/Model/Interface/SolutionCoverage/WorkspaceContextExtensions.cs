/*
 * A workspace context counts as solution coverage exactly when it holds an
 * ISolutionCoverageNotificationsSink value; nothing else is checked.
 */
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Shared.TypedContext;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public static class WorkspaceContextExtensions
  {
    public static bool IsSolutionCoverageWorkspace(this IWorkspaceContext workspaceContext)
    {
      return workspaceContext.HasValue<ISolutionCoverageNotificationsSink>();
    }
  }
}
