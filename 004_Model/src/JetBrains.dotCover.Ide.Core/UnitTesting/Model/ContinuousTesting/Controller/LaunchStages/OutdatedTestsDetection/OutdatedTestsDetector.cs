/*
 * Asks the solution coverage workspace for outdated tests once and caches the resulting task. On
 * the first call, under a lock, it schedules work on the cumulative snapshot scheduler. That work
 * gets IOutdatedTestsProvider from the workspace and starts its asynchronous query. Unwrap makes
 * the cached task finish with the provider's own result, and every later call returns that same
 * task.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Controller.LaunchStages.OutdatedTestsDetection
{
  public class OutdatedTestsDetector : IOutdatedTestsDetector
  {
    [NotNull] private readonly ISolutionCoverageWorkspaceController myWorkspaceController;
    [NotNull] private readonly ISolutionCoverageThreading mySolutionCoverageThreading;
    [NotNull] private readonly IThreading myThreading;
    [NotNull] private readonly object mySyncObject = new object();

    /// <summary>
    /// Never reset, so the workspace is queried at most once per instance.
    /// </summary>
    [CanBeNull] private Task<IEnumerable<UnitTestSessionTestId>> myDetectOutdatedTestsTask;

    public OutdatedTestsDetector(
      [NotNull] ISolutionCoverageWorkspaceController workspaceController,
      [NotNull] ISolutionCoverageThreading solutionCoverageThreading,
      [NotNull] IThreading threading)
    {
      myWorkspaceController = workspaceController;
      mySolutionCoverageThreading = solutionCoverageThreading;
      myThreading = threading;
    }

    [NotNull]
    public Task<IEnumerable<UnitTestSessionTestId>> GetOrCreateDetectOutdatedTestsTask()
    {
      lock (mySyncObject)
      {
        if (myDetectOutdatedTestsTask != null)
          return myDetectOutdatedTestsTask;

        myDetectOutdatedTestsTask = myThreading.Tasks.Factory.StartNew(
            () =>
            {
              // If TryExecuteWithWorkspace does not invoke the action, this stays null. Unwrap
              // turns a null inner task into a canceled task, so the NotOnCanceled continuation in
              // DetectOutdatedTestsStage would then not run.
              Task<IEnumerable<UnitTestSessionTestId>> remoteTask = null;
              myWorkspaceController.TryExecuteWithWorkspace(
                (IWorkspace workspace, Lifetime workspaceLifetime) =>
                {
                  var component = workspace.GetComponent<IOutdatedTestsProvider>();
                  remoteTask = component.GetOutdatedTestsAsync();
                });
              return remoteTask;
            }, CancellationToken.None, TaskCreationOptions.None,
            mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler)
          .Unwrap();

        return myDetectOutdatedTestsTask;
      }
    }
  }
}
