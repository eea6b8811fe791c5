/*
 * Throwing form of TryExecuteWithWorkspace: it runs the action with a workspace of type TWorkspace
 * and its lifetime, and raises ApplicationException when the controller returns false.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public static class SolutionCoverageWorkspaceControllerExtensions
  {
    public static void ExecuteWithWorkspace<TWorkspace>(
      this ISolutionCoverageWorkspaceController controller, Action<TWorkspace, Lifetime> action)
      where TWorkspace : class, IWorkspace
    {
      var result =
        controller.TryExecuteWithWorkspace<TWorkspace>(
          action);
      if (!result)
        throw new ApplicationException("External storage is not available");
    }
  }
}
