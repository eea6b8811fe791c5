using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.ReverseCoverage;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;
using JetBrains.DataFlow;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.UnitTesting
{
    // This implementation is divided into two parts: methods coverage map and tests coverage data.
    // Methods coverage map contains coverage summary for each method covered by at least one unit test.
    // It is supposed that each method should be covered by a few tests, and it is more efficient to access
    // precalculated summary rather than to access each test and build it in runtime.
    // However, it is impossible to precalculate summary for all methods as the list of coverage items is
    // too big. Moreover, there's no clear evidence that almost all methods will be queried by user.
    // 
    // Tests coverage data contains coverage info for each unit test.
    //
    // There are 4 cases that can affect methods coverage map:
    // 1. Unit test's result was updated (e.g. unit test was re-executed) - coverage data of the test and
    //    coverage summary of each method covered by this test could become outdated.
    // 2. Unit test element was changed (e.g. unit test was renamed or removed, or unit test element was invalidated)
    //    - unit test id could change, methods covered by the test could become covered by another test, etc.
    // 3. Solution was changed - unit test session could become obsolete and coverage data of the test and
    //    coverage summary of each method covered by this test could become outdated.
    // 4. An attempt to query coverage data may happen at any moment (when user is typing or building solution),
    //    so coverage data access should be fast. Addressing 2. above, an attempt to access
    //    unit test id may happen at any moment, too.
    //
    // Note that methods coverage map can be safely updated anytime unit test element manager or session manager
    // notifies about changes in corresponding entities. So the cases 1. and 2. are easy: we're watching for
    // unit test result updates and test element changed events to schedule methods coverage update.
    // In fact, we're using two additional maps to watch unit test id changes:
    // myPeristentTestIdsToTestIdsMap and myTestIdsToPeristentTestIdsMap.

    internal class UnitTestsCoverageDetailsCollection : IStatementsCoverageDetailsCollection, IDisposable
    {
        private readonly IUnitTestSessionRepository myUnitTestSessionRepository;
        private readonly IUnitTestElementManager myUnitTestElementManager;
        private readonly IUnitTestResultManager myUnitTestResultManager;
        private readonly IShellLocks myShellLocks;

        private readonly LifetimeDefinition myLifetimeDefinition;

        /// <summary>
        /// Statement coverage of one test, keyed by method. ToDictionary throws if a method id
        /// appears twice.
        /// </summary>
        private class TestCoverageData
        {
            [NotNull]
            public IDictionary<CoverageNodeId, StatementsCoverageInfo> MethodsCoverageInfo { get; }

            public TestCoverageData([NotNull] IEnumerable<MethodCoverageInfo> methodCoverageInfo)
            {
                MethodsCoverageInfo =
                    methodCoverageInfo.ToDictionary(info => info.MethodNodeId, info => info.StatementsCoverageInfo);
            }
        }

        /// <summary>
        /// Keyed by session and persistent test id. In the shown code only Initialize writes
        /// entries.
        /// </summary>
        private readonly IDictionary<UnitTestSessionTestId, TestCoverageData> myTestsCoverageData =
            new ChunkHashMap<UnitTestSessionTestId, TestCoverageData>();

        /// <summary>
        /// Reverse index from a method to the tests covering it, filled together with
        /// myTestsCoverageData. Every id stored here must have an entry there, because readers use
        /// its indexer.
        /// </summary>
        [NotNull]
        private readonly OneToSetMap<CoverageNodeId, UnitTestSessionTestId> myMethodsToCoveringTestsMap =
            new OneToSetMap<CoverageNodeId, UnitTestSessionTestId>();

        /// <summary>
        /// Rebuilt from scratch by UpdateTestIdMaps. One persistent id can resolve to several
        /// element ids, or to none.
        /// </summary>
        [NotNull]
        private readonly OneToSetMap<UnitTestPersistentElementId, UnitTestElementId>
            myPeristentTestIdsToTestIdsMap =
                new OneToSetMap<UnitTestPersistentElementId, UnitTestElementId>();

        [NotNull]
        private readonly OneToSetMap<UnitTestElementId, UnitTestPersistentElementId>
            myTestIdsToPeristentTestIdsMap =
                new OneToSetMap<UnitTestElementId, UnitTestPersistentElementId>();

        /// <summary>
        /// Precomputed summaries read by GetCoverageDetails. A method with no entry reports zero
        /// counts and is not outdated.
        /// </summary>
        [NotNull]
        private readonly IDictionary<CoverageNodeId, MethodCoverageState> myMethodsCoverageState =
            new Dictionary<CoverageNodeId, MethodCoverageState>();

        private readonly GroupingEvent myUpdateMethodsCoverageStateGroupingEvent;
        /// <summary>
        /// Guards every map and myMethodsToUpdate. Updates hold it only briefly, to take or store
        /// snapshots.
        /// </summary>
        private readonly object myDataAccess = new object();

        /// <summary>
        /// Start time of the latest update pass that claimed each method. Results from older passes
        /// are dropped.
        /// </summary>
        private readonly IDictionary<CoverageNodeId, DateTime> myMethodUpdateStartTimes =
            new Dictionary<CoverageNodeId, DateTime>();

        /// <summary>
        /// Methods waiting to be recomputed. UpdateMethodsCoverageState replaces the set instead of
        /// clearing it, so a running pass keeps its own copy.
        /// </summary>
        private ISet<CoverageNodeId> myMethodsToUpdate;

        public UnitTestsCoverageDetailsCollection(
            [NotNull] IEnumerable<TestCoverageInfo> testsCoverageInfo,
            [NotNull] IUnitTestSessionRepository unitTestSessionRepository,
            [NotNull] IUnitTestElementManager unitTestElementManager,
            [NotNull] IUnitTestResultManager unitTestResultManager,
            [NotNull] IShellLocks shellLocks)
        {
            myUnitTestSessionRepository = unitTestSessionRepository;
            myUnitTestElementManager = unitTestElementManager;

            myUnitTestResultManager = unitTestResultManager;
            myShellLocks = shellLocks;

            // Dispose ends this lifetime, which removes all subscriptions, grouping events and
            // scheduled tasks.
            myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Definition);
            var readonlyToken =
                new StandardPreconditions.ReadonlyToken($"{nameof(UnitTestsCoverageDetailsCollection)}.ReadonlyToken");
            // Only code holding readonlyToken can fire the signal; outside subscribers can only
            // listen.
            CoverageDetailsChanged =
                new Signal<CoverageDetailsChangedEventArgs>(myLifetimeDefinition.Lifetime,
                        $"{nameof(UnitTestsCoverageDetailsCollection)}.{nameof(CoverageDetailsChanged)}")
                    .EnsureReadonly(myLifetimeDefinition.Lifetime, readonlyToken);
            // The covering-tests map is still empty here, so this starts as an empty set that
            // Initialize fills.
            myMethodsToUpdate = new JetHashSet<CoverageNodeId>(myMethodsToCoveringTestsMap.Keys);

            // Result updates within 200 ms are merged into one recompute on the main guard.
            myUpdateMethodsCoverageStateGroupingEvent = shellLocks.CreateGroupingEvent(myLifetimeDefinition.Lifetime,
                $"{nameof(UnitTestsCoverageDetailsCollection)}.{nameof(UpdateMethodsCoverageState)}", TimeSpan.FromMilliseconds(200),
                null);
            myUpdateMethodsCoverageStateGroupingEvent.Outgoing.Advise(myLifetimeDefinition.Lifetime,
                () => shellLocks.Tasks.StartNew(myLifetimeDefinition.Lifetime, Scheduling.MainGuard, () =>
                {
                    var updatedMethodIds = UpdateMethodsCoverageState();
                    // The event lists only methods whose new state was actually stored.
                    CoverageDetailsChanged.Fire(new CoverageDetailsChangedEventArgs(updatedMethodIds), readonlyToken);
                }));

            unitTestResultManager.UnitTestResultUpdated.Advise(myLifetimeDefinition.Lifetime,
                args => OnTestResultUpdated(args.Session, args.Element));

            // Element changes are grouped over 500 ms because each one rebuilds the id maps and
            // queues every method.
            var testElementsChangedGroupingEvent = shellLocks.CreateGroupingEvent(myLifetimeDefinition.Lifetime,
                $"{nameof(UnitTestsCoverageDetailsCollection)}.TestElementsChanged", TimeSpan.FromMilliseconds(500), null);
            testElementsChangedGroupingEvent.Outgoing.Advise(myLifetimeDefinition.Lifetime, OnTestElementsChanged);

            unitTestElementManager.UnitTestElementsChanged.Advise(myLifetimeDefinition.Lifetime,
                args => testElementsChangedGroupingEvent.FireIncomingDontProlongate());
            unitTestElementManager.UnitTestElementsRemoved.Advise(myLifetimeDefinition.Lifetime,
                args => testElementsChangedGroupingEvent.FireIncomingDontProlongate());
            unitTestElementManager.UnitTestElementsCreated.Advise(myLifetimeDefinition.Lifetime,
                args => testElementsChangedGroupingEvent.FireIncomingDontProlongate());

            // Initialize computes all states directly, without the grouping event and without
            // firing CoverageDetailsChanged.
            Initialize(testsCoverageInfo);
        }

        private void Initialize([NotNull] IEnumerable<TestCoverageInfo> testsCoverageInfo)
        {
            lock (myDataAccess)
            {
                foreach (var coverageInfo in testsCoverageInfo)
                {
                    var testCoverageData = new TestCoverageData(coverageInfo.MethodsCoverageInfo);
                    // A repeated SessionTestId overwrites the earlier test's data.
                    myTestsCoverageData[coverageInfo.SessionTestId] = testCoverageData;

                    foreach (var methodNodeId in testCoverageData.MethodsCoverageInfo.Keys)
                    {
                        myMethodsToCoveringTestsMap.Add(methodNodeId, coverageInfo.SessionTestId);
                    }

                    myMethodsToUpdate.AddRange(testCoverageData.MethodsCoverageInfo.Keys);
                }

                // The state computation resolves elements through the id maps, so they must be
                // built first.
                UpdateTestIdMaps();
            }

            // It is necessary to update all methods coverage state.
            UpdateMethodsCoverageState();
        }

        [NotNull]
        public ISignal<CoverageDetailsChangedEventArgs> CoverageDetailsChanged { get; }

        public Lifetime Lifetime => myLifetimeDefinition.Lifetime;

        public IStatementCoverageDetails GetCoverageDetails(StatementId statementId)
        {
            // Synthetic statements never have coverage, so they are answered without taking the
            // lock.
            if (statementId.IsSynthetic())
                return new UnitTestsCoverageDetails(this, statementId, false, 0, 0, 0);

            lock (myDataAccess)
            {
                var isOutdated = false;
                var coveringTestsCount = 0;
                var failedTestsCount = 0;
                var outdatedTestsCount = 0;

                if (myMethodsCoverageState.TryGetValue(statementId.MethodNodeId, out var methodCoverageState))
                {
                    isOutdated = methodCoverageState.Outdated;
                    methodCoverageState.GetCoveringTestsCount(statementId.StatementIndex, out coveringTestsCount,
                        out failedTestsCount, out outdatedTestsCount);
                }

                return new UnitTestsCoverageDetails(this, statementId, isOutdated, coveringTestsCount,
                    failedTestsCount, outdatedTestsCount);
            }
        }

        public IEnumerable<Pair<IUnitTestElement, IUnitTestSession>> GetCoveringTests(StatementId statementId)
        {
            lock (myDataAccess)
            {
                ICollection<Pair<IUnitTestElement, IUnitTestSession>> result;
                // Synthetic statements and uncovered methods get the shared empty list. Otherwise
                // a set is used, so a pair reached through several persistent ids appears once.
                if (statementId.IsSynthetic() ||
                    !myMethodsToCoveringTestsMap.ContainsKey(statementId.MethodNodeId))
                {
                    result = EmptyList<Pair<IUnitTestElement, IUnitTestSession>>.InstanceList;
                }
                else
                {
                    result = new ChunkHashSet<Pair<IUnitTestElement, IUnitTestSession>>();
                    foreach (var unitTestSessionTestId in myMethodsToCoveringTestsMap[statementId.MethodNodeId])
                    {
                        var testCoverageData = myTestsCoverageData[unitTestSessionTestId];
                        if (testCoverageData.MethodsCoverageInfo[statementId.MethodNodeId].StatementIsCovered(
                            statementId.StatementIndex))
                        {
                            // Tests whose session is no longer in the repository are ignored.
                            var session = myUnitTestSessionRepository.GetById(unitTestSessionTestId.SessionId);
                            if (session != null)
                            {
                                foreach (var unitTestElementId in myPeristentTestIdsToTestIdsMap[
                                    unitTestSessionTestId.PersistentElementId])
                                {
                                    var testElement = myUnitTestElementManager.GetElementById(unitTestElementId);
                                    // Elements that are gone or no longer valid are skipped.
                                    if (testElement != null && testElement.IsValid())
                                    {
                                        result.Add(Pair.Of(testElement, session));
                                    }
                                }
                            }
                        }
                    }
                }

                return result;
            }
        }

        private void OnTestResultUpdated([NotNull] IUnitTestSession session, [NotNull] IUnitTestElement element)
        {
            // The update runs on the main guard. The lock guards against concurrent readers such
            // as GetCoverageDetails.
            myShellLocks.Tasks.StartNew(myLifetimeDefinition.Lifetime, Scheduling.MainGuard, () =>
            {
                lock (myDataAccess)
                {
                    // One element may match several persistent ids, and each forms a key together
                    // with the session id.
                    foreach (var peristentElementId in myTestIdsToPeristentTestIdsMap[element.Id])
                    {
                        var unitTestSessionTestId = new UnitTestSessionTestId(session.Id, peristentElementId);
                        if (myTestsCoverageData.TryGetValue(unitTestSessionTestId, out var methodsCoverageMap))
                        {
                            myMethodsToUpdate.AddRange(methodsCoverageMap.MethodsCoverageInfo.Keys);
                            // Tests with no recorded coverage queue nothing and schedule no
                            // recompute.
                            myUpdateMethodsCoverageStateGroupingEvent.FireIncomingDontProlongate();
                        }
                    }
                }
            });
        }

        private void OnTestElementsChanged()
        {
            myShellLocks.Tasks.StartNew(myLifetimeDefinition.Lifetime, Scheduling.MainGuard, () =>
            {
                lock (myDataAccess)
                {
                    // After element changes any persistent id may resolve differently, so every
                    // method of every test is queued.
                    myMethodsToUpdate.AddRange(myTestsCoverageData.Values.SelectMany(testCoverageData =>
                        testCoverageData.MethodsCoverageInfo.Keys));
                    // Locking again inside UpdateTestIdMaps is allowed, because the lock is
                    // reentrant on the same thread.
                    UpdateTestIdMaps();
                    myUpdateMethodsCoverageStateGroupingEvent.FireIncomingDontProlongate();
                }
            });
        }

        private void UpdateTestIdMaps()
        {
            lock (myDataAccess)
            {
                // Both maps are cleared and rebuilt together, so they always mirror each other.
                myPeristentTestIdsToTestIdsMap.Clear();
                myTestIdsToPeristentTestIdsMap.Clear();

                using (myShellLocks.UsingReadLock())
                using (UT.ReadLock())
                {
                    foreach (var testSessionTestId in myTestsCoverageData.Keys)
                    {
                        var unitTestElementIds = myUnitTestElementManager
                            .GetElementsByPersistentIds(new[] {testSessionTestId.PersistentElementId})
                            .Select(t => t.Id).ToList();
                        myPeristentTestIdsToTestIdsMap.AddRange(testSessionTestId.PersistentElementId,
                            unitTestElementIds);
                        foreach (var unitTestElementId in unitTestElementIds)
                        {
                            myTestIdsToPeristentTestIdsMap.Add(unitTestElementId,
                                testSessionTestId.PersistentElementId);
                        }
                    }
                }
            }
        }

        [NotNull]
        private IReadOnlySet<CoverageNodeId> UpdateMethodsCoverageState()
        {
            var updatedMethodsCoverageState = new JetHashSet<CoverageNodeId>();

            // Specific use case could trigger UpdateMethodsCoverageState inner execution when it is executed once.
            // Make copy of methods to update to avoid collection modification exception.
            IEnumerable<CoverageNodeId> methodsToUpdate;
            // Marks this pass. A later pass that claims the same method overwrites the mark, so
            // this pass then drops its result for that method.
            var updateStartTime = DateTime.Now;
            lock (myDataAccess)
            {
                // The pending set is taken and replaced under the lock. Requests arriving during
                // the pass go to the new set.
                methodsToUpdate = myMethodsToUpdate;
                myMethodsToUpdate = new JetHashSet<CoverageNodeId>();
                foreach (var methodNodeId in methodsToUpdate)
                {
                    myMethodUpdateStartTimes[methodNodeId] = updateStartTime;
                }
            }

            try
            {
                foreach (var methodNodeId in methodsToUpdate)
                {
                    // May throw OperationCanceledException, which is handled below.
                    InterruptableActivityCookie.CheckAndThrow(null);
                    IDictionary<UnitTestSessionTestId, TestCoverageData> sessionsCoverageData;
                    lock (myDataAccess)
                    {
                        if (!myMethodsToCoveringTestsMap.ContainsKey(methodNodeId))
                            continue;

                        // Test data is copied under the lock so the loop below runs without
                        // holding it.
                        sessionsCoverageData = myMethodsToCoveringTestsMap[methodNodeId]
                            .ToDictionary(id => id, id => myTestsCoverageData[id]);
                    }

                    var methodCoverageState = new MethodCoverageState();
                    foreach (var sessionCoverageData in sessionsCoverageData)
                    {
                        InterruptableActivityCookie.CheckAndThrow(null);
                        var unitTestSessionTestId = sessionCoverageData.Key;
                        var testCoverageData = sessionCoverageData.Value;
                        var session = myUnitTestSessionRepository.GetById(unitTestSessionTestId.SessionId);
                        if (session != null)
                        {
                            IEnumerable<UnitTestElementId> unitTestElementIds;
                            lock (myDataAccess)
                            {
                                // Copied under the lock because UpdateTestIdMaps may clear the map
                                // at any time.
                                unitTestElementIds = myPeristentTestIdsToTestIdsMap[
                                    unitTestSessionTestId.PersistentElementId].ToList();
                            }

                            foreach (var unitTestElementId in unitTestElementIds)
                            {
                                InterruptableActivityCookie.CheckAndThrow(null);
                                bool failed, outdated;
                                using (myShellLocks.UsingReadLock())
                                using (UT.ReadLock())
                                {
                                    var testElement = myUnitTestElementManager.GetElementById(unitTestElementId);
                                    if (testElement == null) continue;

                                    var result = myUnitTestResultManager.GetResult(testElement, session);
                                    // Only tests with a Success or Failed status count; any other
                                    // status contributes nothing.
                                    if (!result.Status.Has(UnitTestStatus.Success) &&
                                        !result.Status.Has(UnitTestStatus.Failed))
                                        continue;
                                    failed = result.Status.Has(UnitTestStatus.Failed);
                                    // A result counts as outdated if it is marked so, or if the
                                    // test is pending or running.
                                    outdated = result.Outdated ||
                                               (result.Status.Has(UnitTestStatus.Pending | UnitTestStatus.Running));
                                }

                                // Access to test coverage map can be invalidated by OnTestElementsChanged but
                                // this happens too rarely and can lead to excessive lock contention if we lock each time.
                                methodCoverageState.AddCoveringTest(testCoverageData.MethodsCoverageInfo[methodNodeId],
                                    failed, outdated);
                            }
                        }
                    }

                    lock (myDataAccess)
                    {
                        // Check if another UpdateMethodsCoverageState was issued after collections state was captured.
                        if (myMethodUpdateStartTimes.GetValueSafe(methodNodeId, DateTime.MaxValue)
                            == updateStartTime)
                        {
                            myMethodUpdateStartTimes.Remove(methodNodeId);
                            myMethodsCoverageState[methodNodeId] = methodCoverageState;
                            updatedMethodsCoverageState.Add(methodNodeId);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Interrupted: all the captured methods are queued again, so the rest get updated and every one is signalled.
                lock (myDataAccess)
                {
                    // All captured methods are queued again, including ones already stored in this
                    // pass.
                    myMethodsToUpdate.AddRange(methodsToUpdate);
                }

                // Reschedules through the grouping event, then rethrows, so this pass fires no
                // CoverageDetailsChanged.
                myUpdateMethodsCoverageStateGroupingEvent.FireIncomingDontProlongate();
                throw;
            }

            return updatedMethodsCoverageState;
        }

        public void Dispose()
        {
            // Ends the lifetime, which stops all subscriptions and any pending updates.
            myLifetimeDefinition.Terminate();
        }
    }
}
