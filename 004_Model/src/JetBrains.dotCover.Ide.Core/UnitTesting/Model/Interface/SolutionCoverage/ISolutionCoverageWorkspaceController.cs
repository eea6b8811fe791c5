/*
 * Binds solution coverage to a workspace created by a factory, then runs actions against that
 * workspace. Every method is generic over a class implementing IWorkspace, and actions receive the
 * workspace along with a lifetime. TryExecuteWithWorkspace reports through its boolean whether the
 * action ran, while AdviseBoundToWorkspace subscribes an action for a lifetime.
 */
using System;
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Workspace;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ISolutionCoverageWorkspaceController
  {
    Task BindToWorkspaceAsync<TWorkspace>(
      IWorkspaceFactory<TWorkspace> workspaceFactory) 
      where TWorkspace : class, IWorkspace;

    bool TryExecuteWithWorkspace<TWorkspace>(Action<TWorkspace, Lifetime> action)
      where TWorkspace : class, IWorkspace;

    void AdviseBoundToWorkspace<TWorkspace>(Lifetime lifetime, Action<TWorkspace, Lifetime> action)
      where TWorkspace : class, IWorkspace;
  }
}
