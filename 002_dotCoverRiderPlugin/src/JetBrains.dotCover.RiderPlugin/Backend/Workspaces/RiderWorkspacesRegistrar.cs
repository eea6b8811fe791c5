/*
 * Mirrors the workspace registry into the solution's dotCover RD model: each registered workspace
 * gets a Rider workspace model, added to the Workspaces map under its id string for as long as the
 * workspace's lifetime lasts.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Infrastructure.Model.Interface;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.Host.Features.BackgroundTasks;

namespace JetBrains.dotCover.RiderPlugin.Backend.Workspaces
{
  [SolutionComponent]
  internal class RiderWorkspacesRegistrar
  {
    public RiderWorkspacesRegistrar(Lifetime lifetime, IWorkspacesRegistry workspacesRegistry,
      RiderWorkspaceFactory riderWorkspaceFactory, SolutionModel solutionModel)
    {
      // The solution is resolved once at construction and reused for every workspace.
      var solution = solutionModel.GetCurrentSolution();

      workspacesRegistry.Workspaces.View(lifetime, (workspaceLifetime, workspace) =>
      {
        var riderWorkspace = riderWorkspaceFactory.CreateRiderWorkspace(workspaceLifetime, workspace);
        var workspaceId = workspace.GetComponent<WorkspaceId>();

        solution.GetDotCoverModel().Workspaces.Add(workspaceLifetime, workspaceId.ToString(), riderWorkspace);
      });
    }
  }
}
