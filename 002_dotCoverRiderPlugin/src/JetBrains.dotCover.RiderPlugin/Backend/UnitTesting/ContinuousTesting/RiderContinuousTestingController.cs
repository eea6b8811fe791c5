/*
 * Rider's continuous-testing controller keeps all of the base controller's behaviour and changes
 * only how build requests are configured. The constructor passes every dependency except the Rider
 * toolset to the base class. It keeps the toolset so that the build-settings override can read the
 * selected build tool's version each time a build is requested.
 */
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.EvaluationTracker.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Controller;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.BuildTools;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.Host.Features.Toolset;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.Util;
using System.Collections.Generic;

namespace JetBrains.dotCover.RiderPlugin.Backend.UnitTesting.ContinuousTesting
{
  [SolutionComponent]
  internal class RiderContinuousTestingController : ContinuousTestingController
  {
    /// <summary>
    /// This is read on every build request, not cached at construction, so a change of build tool
    /// after startup reaches the next request.
    /// </summary>
    private readonly RiderSolutionToolset myRiderSolutionToolset;

    public RiderContinuousTestingController(
      Lifetime lifetime,
      ILogger logger,
      IUnitTestSessionRepository unitTestSessionRepository,
      IEnumerable<IContinuousTestingTrigger> triggers,
      ISolutionBuilder solutionBuilder,
      IContinuousTestingOwnBuildsRegistry ownBuildsRegistry,
      IUnitTestLaunchManager unitTestLaunchManager,
      IUnitTestElementManager unitTestElementManager,
      IUnitTestResultManager unitTestResultManager,
      ISolutionCoverageWorkspaceController workspaceController,
      ISolutionCoverageThreading solutionCoverageThreading,
      IEvaluationTrackerFacade evaluationTrackerFacade,
      RiderSolutionToolset riderSolutionToolset,
      IShellLocks shellLocks)
      : base(lifetime, logger, unitTestSessionRepository, triggers, solutionBuilder, ownBuildsRegistry, unitTestLaunchManager, unitTestElementManager, unitTestResultManager, workspaceController, solutionCoverageThreading, evaluationTrackerFacade, shellLocks)
    {
      myRiderSolutionToolset = riderSolutionToolset;
    }

    /// <summary>
    /// If no build tool is selected, CurrentBuildTool is null and a default Version2 is passed, so
    /// the settings are still built. The other arguments are fixed for every request, with logger
    /// verbosity at Normal.
    /// </summary>
    protected override SolutionBuilderRequestAdvancedSettings GetAdvancedBuildRequestSettings() => new SolutionBuilderRequestAdvancedSettings(myRiderSolutionToolset.CurrentBuildTool?.Version ?? new Version2(), 0, true, false, null, true, LoggerVerbosityLevel.Normal, false, true, false);
  }
}
