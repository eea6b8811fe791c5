/*
 * Marks unit tests outdated when the PSI changes code they cover, using coverage data from the
 * current solution coverage workspace. The detector subscribes to PSI changes only while a
 * workspace exists and the UsePsiBasedChangesDetection setting is true. Changed source code infos
 * are gathered into a pending set, and a 300 ms grouping event hands each batch to
 * ProcessPsiChanges. A background task then maps each info to a coverage tree node and collects
 * the tests covering it through reverse coverage. It marks those test elements and all their
 * descendants outdated. While a batch is being processed, its infos sit in an in-progress set, and
 * repeats of them are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTreeReverseCoverage;
using JetBrains.dotCover.Workspace.Contract.SourceCodeMapping;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.Threading;
using JetBrains.Util;
 
namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection
{
  [SolutionComponent]
  internal class PsiBasedAffectedTestsDetector 
  {
    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly ISolutionCoverageWorkspaceController mySolutionCoverageWorkspaceController;
    private readonly IUnitTestElementManager myUnitTestElementManager;
    private readonly IUnitTestResultManager myUnitTestResultManager;
    private readonly IThreading myThreading;
    private readonly GroupingEvent myPsiChangeDetectedGroupingEvent;
    /// <summary>
    /// Infos waiting for the next batch; ProcessPsiChanges replaces this set with a new one, so it
    /// is not readonly.
    /// </summary>
    private JetHashSet<SourceCodeInfo> myUnprocessedSourceCodeInfo;
    /// <summary>
    /// Infos from batches whose background task has not finished yet.
    /// </summary>
    private readonly JetHashSet<SourceCodeInfo> mySourceCodeInfoInProgress;

    public PsiBasedAffectedTestsDetector(
      Lifetime lifetime,
      ILogger logger,
      IPsiChangesNotifier psiChangesNotifier,
      ISolutionCoverageWorkspaceController solutionCoverageWorkspaceController,
      IUnitTestElementManager unitTestElementManager,
      IUnitTestResultManager unitTestResultManager,
      ISettingsStore settingsStore,
      IThreading threading)
    {
      myLifetime = lifetime;
      myLogger = logger;
      mySolutionCoverageWorkspaceController = solutionCoverageWorkspaceController;
      myUnitTestElementManager = unitTestElementManager;
      myUnitTestResultManager = unitTestResultManager;
      myThreading = threading;

      // The event is bound to the component lifetime and calls ProcessPsiChanges once the grouping
      // interval has passed.
      myPsiChangeDetectedGroupingEvent =
        threading.CreateGroupingEvent(lifetime, "PsiBasedAffectedTestsDetector.PsiChangeDetectedGroupingEvent", TimeSpan.FromMilliseconds(300),
          ProcessPsiChanges);

      myUnprocessedSourceCodeInfo = new JetHashSet<SourceCodeInfo>();
      mySourceCodeInfoInProgress = new JetHashSet<SourceCodeInfo>();

      var settingsStoreLive = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      var usePsiBasedChangesDetection = settingsStoreLive.GetValueProperty(lifetime, (ContinuousTestingSettings s) => s.UsePsiBasedChangesDetection);

      // Both subscriptions attach the same handler; each one stops when the workspace lifetime
      // ends or the setting turns false.
      solutionCoverageWorkspaceController.TryExecuteWithWorkspace<IWorkspace>((workspace, workspaceLifetime) =>
        {
          usePsiBasedChangesDetection.WhenTrue(
            workspaceLifetime,
            changesDetectionLifetime =>
              psiChangesNotifier.Advice(changesDetectionLifetime, psiChange =>
                {
                  foreach (var sourceCodeInfo in psiChange.ChangedCodeInfo)
                    OnPsiChangeDetected(sourceCodeInfo);
                }));
        });

      solutionCoverageWorkspaceController.AdviseBoundToWorkspace<IWorkspace>(lifetime, (workspace, workspaceLifetime) =>
      {
        usePsiBasedChangesDetection.WhenTrue(
          workspaceLifetime,
          changesDetectionLifetime =>
            psiChangesNotifier.Advice(changesDetectionLifetime, psiChange =>
              {
                foreach (var sourceCodeInfo in psiChange.ChangedCodeInfo)
                  OnPsiChangeDetected(sourceCodeInfo);
              }));
      });
    }

    private void OnPsiChangeDetected([NotNull] SourceCodeInfo sourceCodeInfo)
    {
      // An info already queued or being processed is skipped, so each info is resolved at most
      // once per batch.
      if (myUnprocessedSourceCodeInfo.Contains(sourceCodeInfo) || mySourceCodeInfoInProgress.Contains(sourceCodeInfo))
        return;

      myUnprocessedSourceCodeInfo.Add(sourceCodeInfo);
      // Each newly added info fires the grouping event, so several edits within the interval end
      // up in a single batch.
      myPsiChangeDetectedGroupingEvent.FireIncomingDontProlongate();
    }

    [UsedImplicitly]
    private void ProcessPsiChanges()
    {
      // Swapping the reference gives new changes a fresh set, while the lambda below keeps the
      // captured batch.
      var copyOfSourceCodeInfo = myUnprocessedSourceCodeInfo;
      myUnprocessedSourceCodeInfo = new JetHashSet<SourceCodeInfo>();

      // Infos that arrive again during the background work are now rejected by
      // OnPsiChangeDetected.
      mySourceCodeInfoInProgress.AddRange(copyOfSourceCodeInfo);

      Task task = myThreading.Tasks.StartNew(
        myLifetime, Scheduling.Background,
        () =>
        {
          var testIds = new JetHashSet<JetBrains.ReSharper.TaskRunnerFramework.UnitTestPersistentElementId>();

          mySolutionCoverageWorkspaceController.TryExecuteWithWorkspace<IWorkspace>((workspace, workspaceLilfetime) =>
            {
              // With no coverage snapshot, no tests are found and the task ends at the empty check
              // below.
              if (workspace.SnapshotContainer.Value == null)
                return;

              var sourceCodeMapper = workspace.SnapshotContainer.Value.GetComponent<ISourceCodeToCoverageTreeMapper>();
              var coverageTreeReverseCoverageProvider = workspace.SnapshotContainer.Value.GetComponent<ICoverageTreeReverseCoverageProvider>();

              foreach (var sourceCodeInfo in copyOfSourceCodeInfo)
              {
                var node = sourceCodeMapper.TryFindCoverageNode(sourceCodeInfo);
                // Code with no coverage node has no covering tests to mark.
                if (node == null)
                  continue;

                // The hash set removes duplicates when several changed infos are covered by the
                // same test.
                testIds.AddRange(coverageTreeReverseCoverageProvider.GetTestsCoveringNode(node).Select(sessionTestId => sessionTestId.PersistentElementId));
              }
            });

          if (testIds.IsEmpty())
            return;

          // The read lock is held for the whole time elements are looked up and marked.
          using (ReadLockCookie.Create())
          {
            var unitTestElements = myUnitTestElementManager.GetElementsByPersistentIds(testIds);

            foreach (var testElement in unitTestElements)
              testElement.Dfs(e => e.Children, e => myUnitTestResultManager.MarkOutdated(e));
          }
        }
      );

      // This continuation runs only when the task faults, and it logs the aggregated exception.
      task.ContinueWith(
        antecendet => myLogger.LogAggregatedException(antecendet.Exception, false), 
        TaskContinuationOptions.OnlyOnFaulted
      );

      // This continuation runs after the task completes in any way, on the guarded main thread
      // scheduler, so the batch always leaves the in-progress set.
      task.ContinueWith(
        _ => mySourceCodeInfoInProgress.RemoveRange(copyOfSourceCodeInfo),
        myThreading.Tasks.GuardedMainThreadScheduler
      );
    }
  }
}
