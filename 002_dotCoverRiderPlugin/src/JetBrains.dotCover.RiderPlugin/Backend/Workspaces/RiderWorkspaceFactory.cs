/*
 * Creates the RD model for one coverage workspace and keeps its Snapshot property in step with the
 * workspace's snapshot container: each time a container is set, a new snapshot model is built for
 * it under that container's lifetime.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;

namespace JetBrains.dotCover.RiderPlugin.Backend.Workspaces
{
  [SolutionComponent]
  internal class RiderWorkspaceFactory
  {
    private readonly RiderCoverageSnapshotFactory myRiderCoverageSnapshotFactory;

    public RiderWorkspaceFactory(RiderCoverageSnapshotFactory riderCoverageSnapshotFactory)
    {
      myRiderCoverageSnapshotFactory = riderCoverageSnapshotFactory;
    }

    public RdDotCoverWorkspace CreateRiderWorkspace(Lifetime workspaceLifetime, IWorkspace workspace)
    {
      var riderWorkspace = new RdDotCoverWorkspace();

      workspace.SnapshotContainer.WhenNotNull(workspaceLifetime, (snapshotLifetime, snapshotContainer) =>
      {
        riderWorkspace.Snapshot.Value = myRiderCoverageSnapshotFactory.CreateRiderSnapshot(snapshotLifetime, snapshotContainer);

        // Clears the property when that container's lifetime ends, so the model does not outlive
        // its bindings.
        snapshotLifetime.AddAction(() => riderWorkspace.Snapshot.Value = null);
      });

      return riderWorkspace;
    }
  }
}
