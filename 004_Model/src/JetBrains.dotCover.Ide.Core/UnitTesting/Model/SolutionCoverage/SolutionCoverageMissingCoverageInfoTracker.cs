/*
 * Tracks, for each unit test session, which test elements lack up-to-date coverage data, and
 * publishes the set of sessions that have any such element. While the workspace holds a snapshot
 * container, each coverage-data change starts a new tracking round that clears the problem map and
 * rescans every session's elements on a single-threaded scheduler. Each round also subscribes to
 * element collection changes so that later additions and removals are rechecked. The map is read
 * and written only under myAccess, and each scan fires a grouping event whose batched output
 * rebuilds the published session set from the map's keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Threading;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageMissingCoverageInfoTracker : ISolutionCoverageMissingCoverageInfoTracker
  {
    /// <summary>
    /// Guards myProblemTestsBySession and the rebuild of myProblemSessions; the map is written from
    /// scheduler tasks and read by TestCoverageInfoIsMissing on other threads.
    /// </summary>
    [NotNull] private readonly object myAccess = new object();
    [NotNull] private readonly ISolutionCoverageAnalyzableElementsProvider myAnalyzableElementsProvider;
    [NotNull] private readonly IShellLocks myShellLocks;
    [NotNull] private readonly ILogger myLogger;
    /// <summary>
    /// Every created session, added with the session's own lifetime at construction so it leaves
    /// this collection when that lifetime ends.
    /// </summary>
    [NotNull] private readonly ICollectionEvents<IUnitTestSession> myAllSessions;
    [NotNull] private readonly GroupingEvent myCoverageInfoChangedGroupingEvent;
    /// <summary>
    /// Session to the set of its elements whose coverage data is not up to date; being a set,
    /// adding the same pair twice keeps one entry.
    /// </summary>
    [NotNull] private readonly OneToSetMap<IUnitTestSession, IUnitTestElement> myProblemTestsBySession;
    /// <summary>
    /// Published view derived from the map's keys; it changes only inside the grouping-event
    /// handler.
    /// </summary>
    [NotNull] private readonly ICollectionEvents<IUnitTestSession> myProblemSessions;
    /// <summary>
    /// Runs scan and change tasks one at a time, so checks for one round never overlap.
    /// </summary>
    [NotNull] private readonly SingleThreadExecutorView myScheduler;

    public SolutionCoverageMissingCoverageInfoTracker(
      Lifetime lifetime,
      [NotNull] ISolutionCoverageWorkspaceController workspaceController,
      [NotNull] IUnitTestSessionRepository unitTestSessionRepository,
      [NotNull] ISolutionCoverageAnalyzableElementsProvider analyzableElementsProvider,
      [NotNull] IShellLocks shellLocks,
      [NotNull] ILogger logger)
    {
      myAnalyzableElementsProvider = analyzableElementsProvider;
      myShellLocks = shellLocks;
      myLogger = logger;
      CoverageInfoExists = new Property<bool>(lifetime, "SolutionCoverageMissingCoverageInfoTracker.CoverageInfoExists");
      myScheduler = new SingleThreadExecutorView(lifetime, shellLocks.Tasks, "SolutionCoverageMissingCoverageInfoTracker.Scheduler");
      myAllSessions = new CollectionEvents<IUnitTestSession>(lifetime, "SolutionCoverageMissingCoverageInfoTracker.AllSessions", new JetHashSet<IUnitTestSession>(), false);
      unitTestSessionRepository.SessionCreated.Advise(lifetime, session => myAllSessions.Add(session.Lifetime, session));
      // Calls to FireIncomingDontProlongate within 300 ms are batched into one Outgoing
      // notification.
      myCoverageInfoChangedGroupingEvent = shellLocks.CreateGroupingEvent(lifetime, "SolutionCoverageMissingCoverageInfoTracker.CoverageInfoChangedGrouping", TimeSpan.FromMilliseconds(300.0));
      myProblemTestsBySession = new OneToSetMap<IUnitTestSession, IUnitTestElement>();
      myProblemSessions = new CollectionEvents<IUnitTestSession>(lifetime, "SolutionCoverageMissingCoverageInfoTracker.ProblemSessions", new JetHashSet<IUnitTestSession>(), false);
      myCoverageInfoChangedGroupingEvent.Outgoing.Advise(lifetime, () =>
      {
        lock (myAccess)
        {
          // Iterates a copy because sessions are removed while walking the collection.
          foreach (var session in myProblemSessions.ToList())
          {
            if (!myProblemTestsBySession.ContainsKey(session))
            {
              myProblemSessions.Remove(session);
            }
          }
          // After stale sessions are dropped, every session still holding problem tests is added,
          // so the published set follows the map's keys.
          foreach (var session in myProblemTestsBySession.Keys)
          {
            myProblemSessions.Add(session);
          }
        }
      });
      // Each Next ends the previous round's lifetime before starting the new one, so at most one
      // tracking round is live.
      var coverageInfoLifetimes = new SequentialLifetimes(lifetime);
      workspaceController.AdviseBoundToWorkspace<IWorkspace>(lifetime, (workspace, workspaceLifetime) =>
      {
        workspace.SnapshotContainer.ForEachValue(workspaceLifetime, (containerLifetime, container) =>
        {
          // A null container means no coverage snapshot: the live round ends and
          // TestCoverageInfoIsMissing then reports true for every pair.
          if (container == null)
          {
            coverageInfoLifetimes.TerminateCurrent();
            CoverageInfoExists.Value = false;
            return;
          }

          CoverageInfoExists.Value = true;
          var testCoverageDataStatusChecker = container.GetComponent<ITestCoverageDataStatusChecker>();
          var workspaceSignalReceiver = container.GetComponent<IWorkspaceSignalReceiver>();
          coverageInfoLifetimes.Next(coverageInfoLifetime => TrackTestsCoverageInfoStatus(coverageInfoLifetime, testCoverageDataStatusChecker));
          // When coverage data changes, a fresh round rechecks every element against the new data.
          testCoverageDataStatusChecker.GetCoverageDataChangedSignalId().Advise(containerLifetime, workspaceSignalReceiver, () =>
          {
            coverageInfoLifetimes.Next(coverageInfoLifetime => TrackTestsCoverageInfoStatus(coverageInfoLifetime, testCoverageDataStatusChecker));
          });
        });
      });
    }

    private void TrackTestsCoverageInfoStatus([NotNull] Lifetime coverageInfoLifetime, [NotNull] ITestCoverageDataStatusChecker testCoverageDataStatusChecker)
    {
      // Lets queued tasks skip their work once this round's lifetime has ended.
      var synchronizedCoverageInfoLifetime = new SynchronizedLifetime(coverageInfoLifetime, SynchronizedLifetime.TerminationThreadAffinity.Arbitrary);
      lock (myAccess)
      {
        // Drops entries from the previous round; published sessions only catch up when a scan
        // fires the grouping event.
        myProblemTestsBySession.Clear();
      }
      // Runs for sessions already present and for those created while the round is live.
      myAllSessions.ForEachItemFreeThreaded(coverageInfoLifetime, (sessionLifetime, session) =>
      {
        using (UT.ReadLock())
        {
          // The snapshot and the handler subscription happen under the same read lock, so changes
          // after the snapshot reach the handler.
          var currentElements = session.Elements.ToList();
          sessionLifetime.AddBracket(() => session.Elements.CollectionChanged += UnitTestSessionElementsChanged, () => session.Elements.CollectionChanged -= UnitTestSessionElementsChanged);
          var task = myShellLocks.Tasks.Factory.StartNew(() =>
          {
            synchronizedCoverageInfoLifetime.ExecuteIfNotTerminated(() =>
            {
              foreach (var element in currentElements)
              {
                // Stops early if the round or session ended mid-scan; the grouping event is then
                // not fired for this scan.
                if (coverageInfoLifetime.IsTerminated || sessionLifetime.IsTerminated)
                {
                  return;
                }
                CheckAndAddProblemTestIfNeeded(session, element, testCoverageDataStatusChecker);
              }
              myCoverageInfoChangedGroupingEvent.FireIncomingDontProlongate();
            });
          }, CancellationToken.None, TaskCreationOptions.None, myScheduler);
          // Faults from the task are logged, not rethrown.
          task.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
          
          void UnitTestSessionElementsChanged(object sender, [NotNull] NotifyCollectionChangedEventArgs args)
          {
            var task1 = myShellLocks.Tasks.Factory.StartNew(() =>
            {
              synchronizedCoverageInfoLifetime.ExecuteIfNotTerminated(() =>
              {
                // Removed elements leave the map, and each one's parent, if any, is checked again.
                if (args.OldItems != null)
                {
                  foreach (IUnitTestElement oldElement in args.OldItems)
                  {
                    RemoveProblemTest(session, oldElement);
                    if (oldElement.Parent != null)
                    {
                      CheckAndAddProblemTestIfNeeded(session, oldElement.Parent, testCoverageDataStatusChecker);
                    }
                  }
                }

                if (args.NewItems != null)
                {
                  foreach (IUnitTestElement newElement in args.NewItems)
                  {
                    CheckAndAddProblemTestIfNeeded(session, newElement, testCoverageDataStatusChecker);
                    // A parent that is not analyzable once a child is added is taken out of the
                    // map.
                    if (newElement.Parent != null && !myAnalyzableElementsProvider.IsAnalyzableElement(newElement.Parent))
                    {
                      RemoveProblemTest(session, newElement.Parent);
                    }
                  }
                }

                myCoverageInfoChangedGroupingEvent.FireIncomingDontProlongate();
              });
            }, CancellationToken.None, TaskCreationOptions.None, myScheduler);
            task1.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
          }
        }
      });
    }

    private void CheckAndAddProblemTestIfNeeded(
      [NotNull] IUnitTestSession session,
      [NotNull] IUnitTestElement element,
      [NotNull] ITestCoverageDataStatusChecker testCoverageDataStatusChecker)
    {
      // Invalid elements, non-analyzable ones and ones with up-to-date data are skipped; only the
      // rest are recorded as problems.
      if (!element.IsValid() || !element.Id.Project.IsValid())
      {
        return;
      }
      if (!myAnalyzableElementsProvider.IsAnalyzableElement(element))
      {
        return;
      }
      // Coverage status is looked up by session id paired with the element's persistent id.
      var sessionTestId = new UnitTestSessionTestId(session.Id, element.Id.ToPersistent());
      if (testCoverageDataStatusChecker.CoverageDataIsUpToDate(sessionTestId))
      {
        return;
      }
      lock (myAccess)
      {
        myProblemTestsBySession.Add(session, element);
      }
    }

    private void RemoveProblemTest(IUnitTestSession session, IUnitTestElement element)
    {
      lock (myAccess)
      {
        myProblemTestsBySession.Remove(session, element);
      }
    }

    public IProperty<bool> CoverageInfoExists { get; }

    public IReadonlyCollectionEvents<IUnitTestSession> SessionsWithMissingCoverageInfo
    {
      get
      {
        // Must be read on the dispatcher thread.
        myShellLocks.Dispatcher.AssertAccess();
        return myProblemSessions;
      }
    }

    public bool TestCoverageInfoIsMissing(IUnitTestSession session, IUnitTestElement element)
    {
      // With no coverage snapshot, every pair counts as missing; otherwise only pairs recorded in
      // the map do.
      if (!CoverageInfoExists.Value)
      {
        return true;
      }
      lock (myAccess)
      {
        return myProblemTestsBySession.ContainsPair(session, element);
      }
    }

    /// <summary>
    /// This is the grouped Outgoing signal, the same one that drives the rebuild of
    /// myProblemSessions.
    /// </summary>
    public ISimpleSignal CoverageInfoChanged => myCoverageInfoChangedGroupingEvent.Outgoing;
  }
}
