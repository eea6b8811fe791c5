/*
 * Builds the statement coverage details that mark up one document from a coverage snapshot. For
 * solution-coverage workspaces whose snapshot holds per-test data, the per-test coverage is read
 * on the fair thread pool and then wrapped into a UnitTestsCoverageDetailsCollection on the shell
 * task scheduler; otherwise the base builder is used. Failures in either step are logged by
 * separate fault-only continuations.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.DataAccess.CoverageData.ComponentModel;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.ReverseCoverage;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.Util;
using JetBrains.Util.Threading;

// ReSharper disable RedundantVerbatimStringPrefix

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.UnitTesting
{
  [SolutionComponent]
  internal class UnitTestsCoverageInfoBuilder : SimpleCoverageInfoBuilder
  {
    private readonly ILogger myLogger;
    private readonly IUnitTestSessionRepository myUnitTestSessionRepository;
    private readonly IUnitTestElementManager myUnitTestElementManager;
    private readonly IUnitTestResultManager myUnitTestResultManager;
    private readonly IShellLocks myShellLocks;

    // ReSharper disable once TooManyDependencies
    public UnitTestsCoverageInfoBuilder(ILogger logger, IUnitTestSessionRepository unitTestSessionRepository, IUnitTestElementManager unitTestElementManager, IUnitTestResultManager unitTestResultManager, IShellLocks shellLocks) : base(logger, shellLocks)
    {
      myLogger = logger;
      myUnitTestSessionRepository = unitTestSessionRepository;
      myUnitTestElementManager = unitTestElementManager;
      myUnitTestResultManager = unitTestResultManager;
      myShellLocks = shellLocks;
    }

    public override Task<IStatementsCoverageDetailsCollection> BuildCoverageInfoAsync(Lifetime lifetime, FileSystemPath documentFilePath, JetBrains.dotCover.Shared.LightContainer.ILightContainer coverageSnapshotContainer)
    {
      // The caller must already hold the shell reentrancy guard; the assertion checks this before
      // any component lookup.
      myShellLocks.ReentrancyGuard.AssertGuarded();

      IWorkspaceContext workspaceContext = coverageSnapshotContainer.GetComponent<IWorkspaceContext>();
      // Workspaces other than solution coverage get the plain statement coverage of the base
      // builder.
      if (!workspaceContext.IsSolutionCoverageWorkspace())
      {
        return base.BuildCoverageInfoAsync(lifetime, documentFilePath, coverageSnapshotContainer);
      }

      IDocumentReverseCoverageProvider reverseCoverageProvider = coverageSnapshotContainer.GetComponent<IDocumentReverseCoverageProvider>();

      // Without recorded per-test data there is nothing to attach per test, so the base result is
      // used as well.
      if (!reverseCoverageProvider.IsPerTestInfoAvailable())
      {
        return base.BuildCoverageInfoAsync(lifetime, documentFilePath, coverageSnapshotContainer);
      }

      Task<IEnumerable<TestCoverageInfo>> getDocumentTestsCoverageTask = GetDocumentTestsCoverageAsync(lifetime, documentFilePath, reverseCoverageProvider);

      // Runs only on fault, logging the aggregated exception and so observing it.
      getDocumentTestsCoverageTask.ContinueWith(
        t => myLogger.LogAggregatedException(t.Exception),
        TaskContinuationOptions.OnlyOnFaulted);

      // Runs only after the read completed, on the shell scheduler; if the read faulted or was
      // canceled, this task ends canceled instead.
      Task<UnitTestsCoverageDetailsCollection> testsCoverageCollectionTask = getDocumentTestsCoverageTask.ContinueWith(getTask =>
        {
          return new UnitTestsCoverageDetailsCollection(getTask.Result, myUnitTestSessionRepository, myUnitTestElementManager, myUnitTestResultManager, myShellLocks);
        },
        CancellationToken.None,
        TaskContinuationOptions.OnlyOnRanToCompletion,
        myShellLocks.Tasks.Scheduler);

      // Logs failures thrown while the collection is being constructed.
      testsCoverageCollectionTask.ContinueWith(
        t => myLogger.LogAggregatedException(t.Exception),
        TaskContinuationOptions.OnlyOnFaulted);

      // Upcasts to the interface type; if the collection task faulted or was canceled, this task
      // ends canceled, so callers see cancellation rather than the exception, which is logged
      // above.
      return testsCoverageCollectionTask.ContinueWith<IStatementsCoverageDetailsCollection>(t =>
        {
          return t.Result;
        },
        TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
    }

    private Task<IEnumerable<TestCoverageInfo>> GetDocumentTestsCoverageAsync(Lifetime lifetime, FileSystemPath documentFilePath, IDocumentReverseCoverageProvider reverseCoverageProvider)
    {
      // Lets the pool thread run the read only while the lifetime is alive, with termination
      // allowed from any thread.
      var synchronizedContainerLifetime = new SynchronizedLifetime(lifetime, SynchronizedLifetime.TerminationThreadAffinity.AnyThread);

      return myShellLocks.Tasks.StartNew(lifetime, Scheduling.FairThreadPool, () =>
        {
          IEnumerable<TestCoverageInfo> coverageInfo = synchronizedContainerLifetime.ExecuteIfNotTerminated(() => reverseCoverageProvider.GetTestsCoverageInfo(documentFilePath.FullPath));
          // A null result is turned into an OperationCanceledException, so the task ends canceled
          // rather than yielding null.
          if (coverageInfo == null)
          {
            throw new OperationCanceledException();
          }
          return coverageInfo;
      });
    }
  }


  /// <summary>
  /// Components in this namespace require the dotCover unit testing zone.
  /// </summary>
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDotCoverUnitTestingZone>
  {
  }
}
