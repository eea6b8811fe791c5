/*
 * A stage that marks tests as outdated for this launch's session, using the shared
 * IOutdatedTestsDetector. Run waits for the detector's task and keeps only the ids whose SessionId
 * matches the launch session. It resolves their persistent ids to elements under a read lock, then
 * marks each element and all of its descendants as outdated. A detection failure is logged but
 * does not fail the stage.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Common.Util;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Launch.Stages;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Controller.LaunchStages.OutdatedTestsDetection
{
  internal class DetectOutdatedTestsStage : UnitTestLaunchStage.WithDefaultScheduler
  {
    [NotNull] private readonly IUnitTestLaunch myLaunch;
    [NotNull] private readonly IOutdatedTestsDetector myDetector;
    [NotNull] private readonly IUnitTestElementManager myUnitTestElementManager;
    [NotNull] private readonly IUnitTestResultManager myUnitTestResultManager;
    [NotNull] private readonly IThreading myThreading;

    public DetectOutdatedTestsStage(
      [NotNull] IUnitTestLaunch launch,
      [NotNull] IOutdatedTestsDetector detector,
      [NotNull] IUnitTestElementManager unitTestElementManager,
      [NotNull] IUnitTestResultManager unitTestResultManager,
      [NotNull] IThreading threading)
    {
      myLaunch = launch;
      myDetector = detector;
      myUnitTestElementManager = unitTestElementManager;
      myUnitTestResultManager = unitTestResultManager;
      myThreading = threading;
    }

    public override Task Run(CancellationToken onCancel, CancellationToken onAbort)
    {
      var detectOutdatedTestsTask = myDetector.GetOrCreateDetectOutdatedTestsTask();
      // With NotOnCanceled, a canceled detector task makes the returned task canceled. A faulted
      // detector task still lets the returned task complete normally after logging.
      return detectOutdatedTestsTask.ContinueWith(t =>
        {
          if (t.Exception != null)
          {
            myLaunch.Output.Error("Failed to detect outdated tests: {0}",
              StringUtil.Join(t.Exception.Flatten().InnerExceptions.Select(e => e.Message), System.Environment.NewLine));
            return;
          }
          
          // Lazy query: the filtering and projection run only when GetElementsByPersistentIds
          // enumerates them, which happens inside the read lock.
          var sessionTestIds = t.Result.Where(sessionTestId =>
            sessionTestId.SessionId == myLaunch.Session.Id);

          var persistentElementIds =
            sessionTestIds.Select(sessionTestId => sessionTestId.PersistentElementId);

          IEnumerable<IUnitTestElement> outdatedUnitTestElements;
          using (ReadLockCookie.Create())
            outdatedUnitTestElements = myUnitTestElementManager.GetElementsByPersistentIds(persistentElementIds);

          // Dfs walks each resolved element and its Children recursively, so outdating a container
          // also outdates everything beneath it.
          foreach (var outdatedUnitTestElement in outdatedUnitTestElements)
            outdatedUnitTestElement.Dfs(e => e.Children, e => {
              myUnitTestResultManager.MarkOutdated(e, myLaunch.Session);
            });
        },
        CancellationToken.None, TaskContinuationOptions.NotOnCanceled,
        myThreading.Tasks.Scheduler);
    }
  }
}
