/*
 * Starts and stops continuous-testing runs of unit test sessions in response to trigger events.
 * Each session is run in one of three modes: run all tests, run new and outdated tests, or cover
 * new and outdated tests. The constructor tracks every launch of a session whose continuous
 * testing is enabled in a shared launch collection. A trigger that fires while that collection is
 * non-empty aborts the running launches and is kept as pending, and the collection turning empty
 * replays it. Each analysis swaps a continuous-testing build stage into every launch, and coverage
 * launches also get an outdated-tests detection stage. Every entry point asserts the shell
 * reentrancy guard.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.EvaluationTracker.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Controller.LaunchStages.Build;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Controller.LaunchStages.OutdatedTestsDetection;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.ContinuousTesting;
using JetBrains.ReSharper.UnitTestFramework.Criteria;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Launch.Stages;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Controller
{
    [SolutionComponent]
    public class ContinuousTestingController : IContinuousTestingController
    {
        private readonly Lifetime myLifetime;
        private readonly ILogger myLogger;
        private readonly IUnitTestSessionRepository myUnitTestSessionRepository;
        private readonly ISolutionBuilder mySolutionBuilder;
        private readonly IContinuousTestingOwnBuildsRegistry myOwnBuildsRegistry;
        private readonly IUnitTestLaunchManager myUnitTestLaunchManager;
        private readonly IUnitTestElementManager myUnitTestElementManager;
        private readonly IUnitTestResultManager myUnitTestResultManager;
        private readonly ISolutionCoverageWorkspaceController myWorkspaceController;
        private readonly ISolutionCoverageThreading mySolutionCoverageThreading;
        private readonly IEvaluationTrackerFacade myEvaluationTrackerFacade;
        private readonly IShellLocks myShellLocks;
        private readonly IHostProvider myRunHostProvider;
        private readonly IHostProvider myCoverHostProvider;
        /// <summary>
        /// Launches of sessions with continuous testing enabled. Items are added from the session
        /// launch handler and removed through the shell-locks queue when a launch's lifetime ends.
        /// The collection becoming empty drives OnIdle.
        /// </summary>
        private readonly ICollectionEvents<IUnitTestLaunch> myCurrentLaunches;

        /// <summary>
        /// Most recent trigger that arrived while launches were running. Only the latest one is
        /// kept, so earlier triggers from the same busy period are dropped, and only its
        /// BuildNeeded flag is used later.
        /// </summary>
        private ContinuousTestingTriggerEventArgs myLastUnhandledTriggerEventArgs;

        public ContinuousTestingController(
            [NotNull] Lifetime lifetime,
            [NotNull] ILogger logger,
            [NotNull] IUnitTestSessionRepository unitTestSessionRepository,
            [NotNull, ItemNotNull] IEnumerable<IContinuousTestingTrigger> triggers,
            [NotNull] ISolutionBuilder solutionBuilder,
            [NotNull] IContinuousTestingOwnBuildsRegistry ownBuildsRegistry,
            [NotNull] IUnitTestLaunchManager unitTestLaunchManager,
            [NotNull] IUnitTestElementManager unitTestElementManager,
            [NotNull] IUnitTestResultManager unitTestResultManager,
            [NotNull] ISolutionCoverageWorkspaceController workspaceController,
            [NotNull] ISolutionCoverageThreading solutionCoverageThreading,
            [NotNull] IEvaluationTrackerFacade evaluationTrackerFacade,
            [NotNull] IShellLocks shellLocks
            )
        {
            myLifetime = lifetime;
            myLogger = logger;
            myUnitTestSessionRepository = unitTestSessionRepository;
            mySolutionBuilder = solutionBuilder;
            myOwnBuildsRegistry = ownBuildsRegistry;
            myUnitTestLaunchManager = unitTestLaunchManager;
            myUnitTestElementManager = unitTestElementManager;
            myUnitTestResultManager = unitTestResultManager;
            myWorkspaceController = workspaceController;
            mySolutionCoverageThreading = solutionCoverageThreading;
            myEvaluationTrackerFacade = evaluationTrackerFacade;
            myShellLocks = shellLocks;
            // Run modes use the plain process host provider, and the cover mode uses the
            // continuous-testing coverage provider.
            myRunHostProvider = UnitTestHost.Instance.GetProvider("Process");
            myCoverHostProvider = UnitTestHost.Instance.GetProvider(ContinuousTestingCoverageHostProvider.ProviderId);

            myCurrentLaunches = new CollectionEvents<IUnitTestLaunch>(lifetime, "ContinuousTestingController.CurrentLaunches");

            // Whenever the tracked launch set becomes empty, OnIdle starts a deferred analysis if
            // a trigger is pending.
            myCurrentLaunches.CreateIsEmpty(lifetime).WhenTrue(lifetime, _ => OnIdle());
            unitTestSessionRepository.SessionCreated.Advise(lifetime, session =>
            {
                var sessionContinuousTestingEnabled = new Property<bool>(session.Lifetime, "ContinuousTestingController.SessionContinuousTestingEnabled");
                // The per-session flag is true only while continuous testing is on and the mode is
                // not Off, and the binding lives as long as the session.
                PropertyBinding.Create2(session.Lifetime, session.ContinuousTestingIsOn, session.ContinuousTestingMode, sessionContinuousTestingEnabled, (isOn, mode) => isOn && mode != ContinuousTestingMode.Off);
                // While the flag is true, each non-null launch of the session is tracked. When the
                // flag turns false, valueLifetime ends and later launches are no longer added.
                sessionContinuousTestingEnabled.WhenTrue(session.Lifetime, valueLifetime =>
                    session.Launch.ForEachValue_NotNull(valueLifetime, (launchLifetime, launch) =>
                    {
                        myShellLocks.ReentrancyGuard.AssertGuarded();
                        myCurrentLaunches.Add(launch);
                        launchLifetime.AddAction(() =>
                        {
                            // Removal is skipped once the controller's lifetime has ended.
                            // Otherwise it is queued on the shell locks rather than done inline in
                            // the lifetime callback, so it runs on the guarded context that the
                            // other methods assert.
                            if (lifetime.IsTerminated)
                                return;
                            myShellLocks.Queue(lifetime, "ContinuousTestingController.RemoveLaunch", () => { myCurrentLaunches.Remove(launch); });
                        });
                    }));
            });

            foreach (var trigger in triggers)
            {
                trigger.Fired.LogFirings(lifetime, logger);
                // Trigger events are moved onto the guarded context through ExecuteOrQueue before
                // they are handled.
                trigger.Fired.Advise(lifetime, args => myShellLocks.ExecuteOrQueue(lifetime, "ContinuousTestingController.TriggerFired", () => OnContinuousTestingTriggerFired(args)));
            }
        }

        private void OnContinuousTestingTriggerFired([NotNull] ContinuousTestingTriggerEventArgs args)
        {
            myShellLocks.ReentrancyGuard.AssertGuarded();
            // If nothing is running, the analysis starts at once and any pending trigger is
            // cleared. Otherwise, running launches are aborted and these args are stored. For
            // example, trigger A arrives while launch L runs: L is aborted and A is stored, then
            // L's lifetime ends, the set empties, and OnIdle starts analysis with A.BuildNeeded.
            if (myCurrentLaunches.IsEmpty())
            {
                myLastUnhandledTriggerEventArgs = null;
                StartAnalysis(args.BuildNeeded);
            }
            else
            {
                StopAnalysis();
                myLastUnhandledTriggerEventArgs = args;
            }
        }

        private void OnIdle()
        {
            myShellLocks.ReentrancyGuard.AssertGuarded();
            if (myLastUnhandledTriggerEventArgs == null)
                return;
            // The pending trigger is cleared only after the analysis is started.
            StartAnalysis(myLastUnhandledTriggerEventArgs.BuildNeeded);
            myLastUnhandledTriggerEventArgs = null;
        }

        /// <summary>
        /// Returns without doing anything when no session has continuous testing on in one of the
        /// three dotCover modes. Otherwise it marks the feature as used and launches each matching
        /// session, with its build stage chosen by buildNeeded.
        /// </summary>
        public void StartAnalysis(bool buildNeeded)
        {
            myShellLocks.ReentrancyGuard.AssertGuarded();
            var dotCoverRunAllTestsSessions =
                myUnitTestSessionRepository.Query().Where(
                    s => s.ContinuousTestingIsOn.Value && s.ContinuousTestingMode.Value == DotCoverContinuousTestingModes.RunAll).ToList();
            var dotCoverRunChangesTestsSessions =
                myUnitTestSessionRepository.Query().Where(
                    s => s.ContinuousTestingIsOn.Value && s.ContinuousTestingMode.Value == DotCoverContinuousTestingModes.RunNewAndOutdated).ToList();
            var dotCoverCoverChangesTestsSessions =
                myUnitTestSessionRepository.Query().Where(
                    s => s.ContinuousTestingIsOn.Value && s.ContinuousTestingMode.Value == DotCoverContinuousTestingModes.CoverNewAndOutdated).ToList();
            if (dotCoverRunAllTestsSessions.IsEmpty() && dotCoverRunChangesTestsSessions.IsEmpty() && dotCoverCoverChangesTestsSessions.IsEmpty())
                return;

            myEvaluationTrackerFacade.FireEntityUsedSignal();

            // A single build starter and a single outdated-tests detector are created per analysis
            // and shared by every launch configured below.
            var sharedBuildStarter = new BuildStarter(myLifetime, mySolutionBuilder, GetAdvancedBuildRequestSettings(), myOwnBuildsRegistry, myShellLocks);
            var sharedOutdatedTestsDetector = new OutdatedTestsDetector(myWorkspaceController, mySolutionCoverageThreading, myShellLocks);

            foreach (var session in dotCoverRunAllTestsSessions)
                myUnitTestLaunchManager.BuildAndRunSession(session, new UnitTestElements(session.Criterion.Value), myRunHostProvider, BuildPolicy.RequireFreshBuild,
                    additionalLaunchConfigurator: (launch, stages) => InsertBuildStage(launch, stages, buildNeeded, sharedBuildStarter));

            foreach (var session in dotCoverRunChangesTestsSessions)
            {
                // Narrows the session's own criterion to elements that UnitTestResultHelper
                // reports as dirty for this session.
                var sessionCriterion = session.Criterion.Value.And(new DirtyTestCriterion(session, myUnitTestResultManager));
                myUnitTestLaunchManager.BuildAndRunSession(session, new UnitTestElements(sessionCriterion), myRunHostProvider, BuildPolicy.RequireFreshBuild,
                    additionalLaunchConfigurator: (launch, stages) => InsertBuildStage(launch, stages, buildNeeded, sharedBuildStarter));
            }

            foreach (var session in dotCoverCoverChangesTestsSessions)
            {
                var sessionCriterion = session.Criterion.Value.And(new DirtyTestCriterion(session, myUnitTestResultManager));
                myUnitTestLaunchManager.BuildAndRunSession(session, new UnitTestElements(sessionCriterion), myCoverHostProvider, BuildPolicy.RequireFreshBuild,
                    additionalLaunchConfigurator: (launch, stages) =>
                    {
                        // The build stage is placed first, so the index of the discovery stage
                        // found next already accounts for it. The detection stage goes right after
                        // discovery if a discovery stage exists, and otherwise right after the
                        // build stage. For example, stages [Build, Discovery, Run] become [Build',
                        // Discovery, Detect, Run], and stages [Run] become [Build', Detect, Run].
                        var index = InsertBuildStage(launch, stages, buildNeeded, sharedBuildStarter);
                        var detectStage = new DetectOutdatedTestsStage(launch, sharedOutdatedTestsDetector, myUnitTestElementManager, myUnitTestResultManager, myShellLocks);
                        var discoveryIndex = stages.IndexWhere(s => s is DiscoveryStage);
                        if (discoveryIndex >= 0)
                        {
                            stages.Insert(discoveryIndex + 1, detectStage);
                            return;
                        }
                        stages.Insert(index + 1, detectStage);
                    });
            }
        }

        /// <summary>
        /// Replaces the first BuildStage with a continuous-testing build stage, or prepends one if
        /// there is none, and returns that stage's index. The stage builds through the shared
        /// starter when buildNeeded is true, and otherwise uses the tracking variant, which gets no
        /// starter.
        /// </summary>
        private int InsertBuildStage(IUnitTestLaunch launch, IList<IUnitTestLaunchStage> stages, bool buildNeeded, IBuildStarter sharedBuildStarter)
        {
            var buildStage = buildNeeded
                ? (IUnitTestLaunchStage)new BuildingContinuousTestingBuildStage(launch, sharedBuildStarter, mySolutionBuilder, myShellLocks)
                : new TrackingContinuousTestingBuildStage(launch, mySolutionBuilder, myShellLocks);
            var existingIndex = stages.IndexWhere(s => s is BuildStage);
            if (existingIndex >= 0)
            {
                stages[existingIndex] = buildStage;
                return existingIndex;
            }

            stages.Insert(0, buildStage);
            return 0;
        }

        /// <summary>
        /// Aborts only launches that are neither aborted nor finished. The launches stay in the
        /// collection until their lifetimes end, so the set is not emptied here.
        /// </summary>
        public void StopAnalysis()
        {
            myShellLocks.ReentrancyGuard.AssertGuarded();
            foreach (var launch in myCurrentLaunches.Where(launch => !launch.Status.Value.HasFlag(UnitTestLaunchStatus.Aborted) &&
                                                                     !launch.Status.Value.HasFlag(UnitTestLaunchStatus.Finished)))
            {
                launch.Abort();
            }
        }

        /// <summary>
        /// Override hook for the advanced settings handed to each analysis's BuildStarter. This
        /// implementation supplies none.
        /// </summary>
        [CanBeNull]
        protected virtual SolutionBuilderRequestAdvancedSettings GetAdvancedBuildRequestSettings()
        {
            return null;
        }

        /// <summary>
        /// Criterion that matches elements UnitTestResultHelper considers dirty for the given
        /// session. It is combined with the session criterion in the two new-and-outdated modes.
        /// </summary>
        private class DirtyTestCriterion : IUnitTestElementCriterion
        {
            private readonly IUnitTestSession mySession;
            [NotNull]
            private readonly IUnitTestResultManager myUnitTestResultManager;

            public DirtyTestCriterion(IUnitTestSession session, 
                [NotNull] IUnitTestResultManager unitTestResultManager)
            {
                mySession = session;
                myUnitTestResultManager = unitTestResultManager;
            }

            /// <summary>
            /// Declares no dependencies.
            /// </summary>
            public IEnumerable<JetBrains.Application.UI.BindableLinq.Dependencies.IDependencyDefinition> Dependencies { get { return JetBrains.Util.EmptyList<JetBrains.Application.UI.BindableLinq.Dependencies.IDependencyDefinition>.Instance; } }

            public bool Matches(IUnitTestElement element)
            {
                return UnitTestResultHelper.IsDirtyTest(element, mySession, myUnitTestResultManager);
            }
        }
    }
}
