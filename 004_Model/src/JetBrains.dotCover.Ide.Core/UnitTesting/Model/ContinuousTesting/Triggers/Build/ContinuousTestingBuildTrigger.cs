/*
 * Raises Fired whenever a solution build starts that neither continuous testing nor the unit test
 * builder requested, unless triggering is suspended. The constructor watches the builder's running
 * request. Each new request passes through filters and then reaches OnBuildStarted.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Triggers.Build
{
  [SolutionComponent]
  internal class ContinuousTestingBuildTrigger : IContinuousTestingTrigger
  {
    [NotNull] private readonly ILogger myLogger;
    [NotNull] private readonly IContinuousTestingTriggerSuspender mySuspender;

    public ContinuousTestingBuildTrigger(
      [NotNull] Lifetime lifetime,
      [NotNull] ILogger logger,
      [NotNull] IContinuousTestingTriggerSuspender suspender,
      [NotNull] ISolutionBuilder solutionBuilder,
      [NotNull] IContinuousTestingOwnBuildsRegistry continuousTestingOwnBuildsRegistry,
      [NotNull] IUnitTestSolutionBuilder unitTestSolutionBuilder
      )
    {
      myLogger = logger;
      mySuspender = suspender;

      Fired = new Signal<ContinuousTestingTriggerEventArgs>(lifetime, "ContinuousTestingBuildTrigger.Fired");
      Fired.LogFirings(lifetime, myLogger);

      // Requests are skipped when they are null, when the target is not building, or when either
      // registry claims them as its own build.
      solutionBuilder.RunningRequest.Change.Advise_NoAcknowledgement(lifetime, args =>
      {
        if (args.New == null)
          return;

        if (!args.New.BuildSessionTarget.IsBuilding())
          return;

        if(continuousTestingOwnBuildsRegistry.IsOwnBuild(args.New) ||
           unitTestSolutionBuilder.IsOwnBuild(args.New))
          return;

        OnBuildStarted();
      });
    }

    private void OnBuildStarted()
    {
      // Suspension is checked at each build start, so a build that starts while suspended is
      // dropped, not queued for later.
      if (mySuspender.IsSuspended())
      {
        myLogger.Verbose("Build event detected, but trigger is suspended now");
        return;
      }

      Fired.Fire(new ContinuousTestingTriggerEventArgs(false));
    }

    public ISignal<ContinuousTestingTriggerEventArgs> Fired { get; }
  }
}
