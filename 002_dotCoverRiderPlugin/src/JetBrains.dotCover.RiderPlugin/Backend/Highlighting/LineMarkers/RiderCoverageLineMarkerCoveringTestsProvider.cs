/*
 * Answers covering-test requests from the frontend for coverage line markers, loading the tests
 * lazily and handing them out in pages. Each markup adapter that carries the covering-tests
 * extension gets a handler. The first request for a highlighter creates a loader, and the loader
 * starts background tasks that gather each covering test's result, status and icon. Later requests
 * for the same highlighter reuse that loader and its sorted list, so successive pages come from a
 * single ordering. Each loader is removed and disposed either when the adapter's lifetime ends or
 * one minute after loading finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.ReSharper.Host.Features.Icons;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.UnitTesting;
using JetBrains.Rider.Model;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.UI;
using JetBrains.ReSharper.Psi;
using JetBrains.Platform.RdFramework.Tasks;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.Highlighting.LineMarkers
{
  [SolutionComponent]
  internal class RiderCoverageLineMarkerCoveringTestsProvider
  {
    /// <summary>
    /// Page size: a request that starts at index 0 gets at most tests 0 to 499.
    /// </summary>
    private const int TestsToSendLimit = 500;
    private static readonly Key<RdDotCoverLineMarkerCoveringTestsProviderModel> ourMarkupExtensionKey =
      new Key<RdDotCoverLineMarkerCoveringTestsProviderModel>("DOT_COVER_COVERING_TESTS_PROVIDER_KEY");
    /// <summary>
    /// How long loaded tests stay cached after loading completes, so that paging through the popup
    /// does not reload them.
    /// </summary>
    private static readonly TimeSpan ourHighlighterTestsCacheTime = TimeSpan.FromMinutes(1);

    private readonly IconHost myIconHost;
    private readonly RiderUnitTestElementRepository myRiderUnitTestElementRepository;
    private readonly IUnitTestResultManager myUnitTestResultManager;
    private readonly IThreading myThreading;
    /// <summary>
    /// Keyed by highlighter instance, so each line marker has at most one loader at a time.
    /// </summary>
    private readonly IDictionary<IHighlighter, HighlighterCoveringTestsLoader> myCoveringTestsLoaders =
      new Dictionary<IHighlighter, HighlighterCoveringTestsLoader>();

    public RiderCoverageLineMarkerCoveringTestsProvider(
      Lifetime lifetime,
      RiderMarkupHost riderMarkupHost,
      IconHost iconHost,
      RiderUnitTestElementRepository riderUnitTestElementRepository, IUnitTestResultManager unitTestResultManager,
      IThreading threading)
    {
      myIconHost = iconHost;
      myRiderUnitTestElementRepository = riderUnitTestElementRepository;
      myUnitTestResultManager = unitTestResultManager;
      myThreading = threading;
      // Runs InitReverseCoverageMarkupExtension for each markup adapter and passes it that
      // adapter's own lifetime.
      riderMarkupHost.MarkupAdapters.View(lifetime, InitReverseCoverageMarkupExtension);
    }
    
    private void InitReverseCoverageMarkupExtension(Lifetime adapterLifetime,
      IRiderMarkupModelAdapter adapter)
    {
      var model = adapter.GetExtension<RdDotCoverLineMarkerCoveringTestsProviderModel>(ourMarkupExtensionKey);
      // Adapters without the covering-tests extension get no handler.
      if (model is null)
        return;

      model.GetCoveringTests.Set((_, request) =>
      {
        // Only line-marker highlighters carry statement coverage details, so any other highlighter
        // id answers with a faulted task.
        if (!(adapter.GetHighlighter(request.HighlighterId) is RiderCoverageLineMarkerHighlighter highlighter))
          return RdTask<RdDotCoverCoveringTestsRequestResult>.Faulted(
            new ApplicationException("Unsupported highlighter type"));

        // Reusing the cached loader keeps request.ReceivedTestsCount valid as an index into the
        // same sorted list across successive page requests.
        if(!myCoveringTestsLoaders.TryGetValue(highlighter, out var coveringTestsLoader))
        {
          coveringTestsLoader = CreateCoveringTestsLoader(adapterLifetime, highlighter);
          myCoveringTestsLoaders[highlighter] = coveringTestsLoader;
        }
        return coveringTestsLoader.GetLoadedTests(request.ReceivedTestsCount).ToRdTask();
      });
    }

    private HighlighterCoveringTestsLoader CreateCoveringTestsLoader(Lifetime lifetime,
      RiderCoverageLineMarkerHighlighter highlighter)
    {
      var coveringTestsLoader = new HighlighterCoveringTestsLoader(highlighter.StatementsCoverageDetails, myIconHost,
        myRiderUnitTestElementRepository, myUnitTestResultManager, myThreading);
      // When the adapter goes away, the cache entry is dropped and the loader's background work is
      // ended with it.
      lifetime.AddAction(() =>
      {
        myCoveringTestsLoaders.Remove(highlighter);
        coveringTestsLoader.Dispose();
      });
      // Once this removal runs, the next request for the highlighter finds no entry and creates a
      // new loader, which loads the tests again.
      coveringTestsLoader.WhenLoaded().ContinueWith(_ =>
      {
        // Wait some time for user to open tests popup before disposing
        myThreading.QueueAt(lifetime, "RiderCoverageLineMarkerCoveringTestsProvider.RemoveTestsCache",
          ourHighlighterTestsCacheTime, () =>
          {
            var loader = myCoveringTestsLoaders[highlighter];
            myCoveringTestsLoaders.Remove(highlighter);
            loader.Dispose();
          });
      });
      return coveringTestsLoader;
    }

    /// <summary>
    /// Gathers the covering tests for one highlighter's statements in parallel, de-duplicates them
    /// by test id and keeps a sorted list for paged reads.
    /// </summary>
    private class HighlighterCoveringTestsLoader : IDisposable
    {
      private readonly LifetimeDefinition myLifetimeDefinition;
      private IList<RdDotCoverCoveringTest> myLoadedTests;
      private readonly Task myWhenLoadedTask;

      public HighlighterCoveringTestsLoader(
        IEnumerable<IStatementCoverageDetails> statementsCoverageDetails,
        IconHost iconHost, RiderUnitTestElementRepository riderUnitTestElementRepository,
        IUnitTestResultManager unitTestResultManager,
        IThreading threading)
      {
        // The loading tasks are started under this lifetime rather than the adapter's, and Dispose
        // terminates it.
        myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance);
        var loadedTestsById = new Dictionary<string, RdDotCoverCoveringTest>();
        // Statement details that are not unit-test details produce no task; if none qualify,
        // WhenAll gets no tasks and the list ends up empty.
        var coveringTasks = statementsCoverageDetails.SelectNotNull(details =>
        {
          if (!(details is IUnitTestsCoverageDetails unitTestDetails))
            return null;
          return threading.Tasks.StartNew(myLifetimeDefinition.Lifetime, Scheduling.FreeThread, () =>
          {
            var coveringTests = unitTestDetails.GetCoveringTests().AsCollection();
            foreach (var coveringTest in coveringTests)
            {
              // The read lock is taken per test, not once for the whole loop.
              using (UT.ReadLock())
              {
                var unitTestElement = coveringTest.First;
                var session = coveringTest.Second;
                var id = riderUnitTestElementRepository.GetIndexByElement(unitTestElement);
                var unitTestResult = unitTestResultManager.GetResult(unitTestElement, session);
                var testStatus = unitTestResult.Status.GetResultStatus();
                var icon = UnitTestIconManager.GetStateImage(testStatus, unitTestResult.Outdated);
                // Several tasks write into the shared dictionary at once, hence the lock. Keying
                // by element Id means a test that covers several statements appears once, and the
                // last write wins.
                lock (loadedTestsById)
                  loadedTestsById[unitTestElement.Id] = new RdDotCoverCoveringTest(
                    id,
                    unitTestElement.GetNamespace().QualifiedName,
                    unitTestElement.GetPresentation(null, false),
                    session.Name.Value,
                    testStatus.ToRd(),
                    unitTestResult.Outdated,
                    unitTestResult.ShortMessage,
                    iconHost.Transform(icon));
              }
            }
          });
        });

        // The sort runs only after every loading task has finished, and it runs on the threading
        // scheduler.
        myWhenLoadedTask = Task.WhenAll(coveringTasks).ContinueWith(_ =>
        {
          // Tests with COVERING_TEST status come first, then outdated ones. OrderBy is stable, so
          // tests that compare equal keep the dictionary's enumeration order.
          myLoadedTests = loadedTestsById.Values.OrderBy(test => test, Comparer<RdDotCoverCoveringTest>.Create((left, right) =>
          {
            var leftHasCoveringTestStatus = left.Status.Has(RdUnitTestStatus.COVERING_TEST);
            var rightHasCoveringTestStatus = right.Status.Has(RdUnitTestStatus.COVERING_TEST);
            if (leftHasCoveringTestStatus != rightHasCoveringTestStatus)
              return leftHasCoveringTestStatus ? -1 : 1;

            if (left.Outdated == right.Outdated)
              return 0;

            return left.Outdated ? -1 : 1;
          })).ToList();
        }, CancellationToken.None, TaskContinuationOptions.None, threading.Tasks.Scheduler);
      }

      public Task WhenLoaded()
      {
        return myWhenLoadedTask;
      }

      /// <summary>
      /// Returns immediately. The result is completed by a continuation that runs once loading is
      /// done, so callers can ask before the list exists.
      /// </summary>
      public Task<RdDotCoverCoveringTestsRequestResult> GetLoadedTests(int fromIndex)
      {
        var tcs = new TaskCompletionSource<RdDotCoverCoveringTestsRequestResult>();
        WhenLoaded().ContinueWith(t =>
        {
          // A start index at or past the end gets an empty page with no more pages, for example
          // fromIndex 1200 when there are 1200 tests.
          if (fromIndex >= myLoadedTests.Count)
          {
            tcs.SetResult(new RdDotCoverCoveringTestsRequestResult(0, 0, new List<RdDotCoverCoveringTest>(), false));
            return;
          }

          var ignoredTestsCount = 0;
          var outdatedTestsCount = 0;
          var testsBatch = new List<RdDotCoverCoveringTest>();
          var toIndex = fromIndex + TestsToSendLimit;
          // With 1200 tests: fromIndex 0 yields tests 0 to 499 and toIndex 500 < 1200, so more
          // pages follow. fromIndex 1000 yields 200 tests and toIndex 1500, so none follow.
          for (var i = fromIndex; i < Math.Min(myLoadedTests.Count, toIndex); i++)
          {
            // The counts cover only this page. Tests with COVERING_TEST status are counted as
            // ignored.
            if (myLoadedTests[i].Status.Has(RdUnitTestStatus.COVERING_TEST))
              ignoredTestsCount++;
            if (myLoadedTests[i].Outdated)
              outdatedTestsCount++;
            testsBatch.Add(myLoadedTests[i]);
          }

          tcs.SetResult(new RdDotCoverCoveringTestsRequestResult(
            ignoredTestsCount,
            outdatedTestsCount,
            testsBatch,
            toIndex < myLoadedTests.Count));
        });
        return tcs.Task;
      }

      public void Dispose()
      {
        myLifetimeDefinition.Terminate();
      }
    }
  }
}
