/*
 * A build stage that starts no build of its own. It follows whichever request the solution builder
 * currently holds as running and reports that request's outcome.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework.Launch;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Controller.LaunchStages.Build
{
  public class TrackingContinuousTestingBuildStage : ContinuousTestingBuildStageBase
  {
    private readonly ISolutionBuilder mySolutionBuilder;

    public TrackingContinuousTestingBuildStage(
      [NotNull] IUnitTestLaunch launch,
      [NotNull] ISolutionBuilder solutionBuilder,
      [NotNull] IThreading threading) : base(launch, threading)
    {
      mySolutionBuilder = solutionBuilder;
    }

    protected override Task<SolutionBuilderRequest> ObtainSolutionBuilderRequest(CancellationToken token)
    {
      // Thrown directly from this call, so it leaves the base Run where the method is called
      // rather than through Run's faulted-task branch.
      if (mySolutionBuilder.RunningRequest.Value == null)
        throw new ApplicationException("Build has never been run yet");

      // Returns an already completed task that wraps the current running request. The token is not
      // used.
      var taskCompletionSource = new TaskCompletionSource<SolutionBuilderRequest>();
      taskCompletionSource.SetResult(mySolutionBuilder.RunningRequest.Value);
      return taskCompletionSource.Task;
    }
  }
}
