/*
 * A build stage that gets its request from the shared IBuildStarter, so stages using one starter
 * share one build. It also arranges for cancelling the stage token to abort that build, but only
 * while the build is still the solution builder's current running request.
 */
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework.Launch;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Controller.LaunchStages.Build
{
  public class BuildingContinuousTestingBuildStage : ContinuousTestingBuildStageBase
  {
    [NotNull] private readonly IBuildStarter myBuildStarter;
    [NotNull] private readonly ISolutionBuilder mySolutionBuilder;
    [NotNull] private readonly IThreading myThreading;

    public BuildingContinuousTestingBuildStage(
      [NotNull] IUnitTestLaunch launch,
      [NotNull] IBuildStarter buildStarter,
      [NotNull] ISolutionBuilder solutionBuilder, IThreading threading) 
      : base(launch, threading)
    {
      myBuildStarter = buildStarter;
      mySolutionBuilder = solutionBuilder;
      myThreading = threading;
    }

    protected override Task<SolutionBuilderRequest> ObtainSolutionBuilderRequest(CancellationToken token)
    {
      var startBuildTask = myBuildStarter.GetOrCreateStartBuildTask();

      // OnlyOnRanToCompletion makes t.Result safe here. The method returns the starter's task
      // itself, not this continuation.
      startBuildTask.ContinueWith(t =>
        {
          var buildRequest = t.Result;
          // The token registration is disposed with the build request's lifetime, so the cancel
          // callback is dropped once that build ends.
          buildRequest.Lifetime.AddDispose(
            token.Register(() => myThreading.Tasks.StartNew(buildRequest.Lifetime, Scheduling.MainGuard, () =>
              {
                // Without this check, a late cancel could abort a different build that has since
                // become the running request.
                if (mySolutionBuilder.TryGetCurrentRunningRequest() == buildRequest)
                  buildRequest.Abort();
              }))
          );
          
        },
        TaskContinuationOptions.OnlyOnRanToCompletion);

      return startBuildTask;
    }
  }
}
