/*
 * At startup, binds the solution coverage controller to a local workspace when earlier snapshot
 * data is on disk. On each binding, opens or creates the cumulative snapshot file in the
 * solution's data folder. The constructor subscribes LoadCumulativeSnapshot before it queues
 * Initialize, so a binding started from Initialize has a handler ready. Subclasses can hold back
 * the startup binding by overriding LocalWorkspaceAllowed.
 */
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;
using JetBrains.dotCover.Workspace.Contract.WorkspaceCore;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  public class SolutionCoverageWorkspaceInitializer
  {
    /// <summary>
    /// Snapshot data sits in the solution data directory under Snapshot/snapshot.utdcvr. Initialize
    /// treats the presence of that directory as the sign that data exists.
    /// </summary>
    private const string SnapshotSubdirectory = "Snapshot";
    private const string SnapshotName = "snapshot.utdcvr";

    private readonly Lifetime myLifetime;
    private readonly ISolutionCoverageWorkspaceController mySolutionCoverageWorkspaceController;
    private readonly ILocalWorkspaceFactory myLocalWorkspaceFactory;
    private readonly ISolutionCoverageNotificationsSink mySolutionCoverageNotificationsSink;
    private readonly ISolutionCoverageDataLocationProvider mySolutionCoverageDataLocationProvider;
    private readonly ILogger myLogger;

    public SolutionCoverageWorkspaceInitializer(
      Lifetime lifetime,
      ISolutionCoverageWorkspaceController solutionCoverageWorkspaceController,
      ILocalWorkspaceFactory localWorkspaceFactory,
      ISolutionCoverageNotificationsSink solutionCoverageNotificationsSink,
      ISolutionCoverageDataLocationProvider solutionCoverageDataLocationProvider,
      IThreading threading,
      ILogger logger)
    {
      myLifetime = lifetime;
      mySolutionCoverageWorkspaceController = solutionCoverageWorkspaceController;
      myLocalWorkspaceFactory = localWorkspaceFactory;
      mySolutionCoverageNotificationsSink = solutionCoverageNotificationsSink;
      mySolutionCoverageDataLocationProvider = solutionCoverageDataLocationProvider;
      myLogger = logger;

      solutionCoverageWorkspaceController.AdviseBoundToWorkspace<ILocalWorkspace>(lifetime, LoadCumulativeSnapshot);

      // The directory check runs as a file system task instead of on the constructor's thread.
      threading.Tasks.StartNew(lifetime, Scheduling.FileSystemOutOfOrder, () => { Initialize(); });
    }

    private void Initialize()
    {
      // The body runs whenever the property is true; with the default True property, it runs right
      // away.
      LocalWorkspaceAllowed.WhenTrue(myLifetime, _ =>
      {
        var snapshotDirectory = mySolutionCoverageDataLocationProvider.GetDirectory() / SnapshotSubdirectory;
        // With no directory there is no earlier data, so nothing is bound at startup.
        // LoadCumulativeSnapshot creates the directory if a binding happens another way.
        if(!snapshotDirectory.ExistsDirectory)
          return;

        var bindingTask = mySolutionCoverageWorkspaceController.BindToWorkspaceAsync<ILocalWorkspace>(myLocalWorkspaceFactory);
        bindingTask.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
      });
    }

    /// <summary>
    /// Virtual so a subclass can supply a property that withholds or delays the startup binding.
    /// </summary>
    protected virtual IProperty<bool> LocalWorkspaceAllowed => PropertyBinding.True;

    private void LoadCumulativeSnapshot(IWorkspace workspace, Lifetime workspaceLifetime)
    {
      var snapshotManager = workspace.GetComponent<IWorkspaceSnapshotManager>();
      snapshotManager.SetSnapshotPersistenceMode(SnapshotPersistenceMode.KeepInMemory);

      var snapshotDirectory = mySolutionCoverageDataLocationProvider.GetDirectory() / SnapshotSubdirectory;
      // Creating the directory here means the next startup's Initialize will find it and bind
      // automatically.
      if(!snapshotDirectory.ExistsDirectory)
        snapshotDirectory.CreateDirectory();

      var snapshotFile = snapshotDirectory / SnapshotName;
      // Open failures are only logged. The load task is also handed to the notification sink as
      // "Loading snapshot".
      var task = snapshotManager.OpenOrCreateCumulativeSnapshotAsync(snapshotFile.ToString(), NullProgressId.Instance);
      task.ContinueWith(openTask => myLogger.LogAggregatedException(openTask.Exception), TaskContinuationOptions.OnlyOnFaulted);

      mySolutionCoverageNotificationsSink.AddOperationNotification("Loading snapshot", task);
    }
  }
}
