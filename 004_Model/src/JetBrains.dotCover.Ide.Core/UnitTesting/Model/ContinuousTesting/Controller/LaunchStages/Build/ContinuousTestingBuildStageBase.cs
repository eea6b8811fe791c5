/*
 * Base class for continuous-testing build stages. A subclass supplies the SolutionBuilderRequest,
 * and Run turns that request's outcome into the stage's task, status and output. Run sets the
 * status to Starting, then inspects the obtained task on the threading scheduler: cancellation or
 * failure ends the stage at once. Otherwise Run waits for the request to finish and classifies the
 * result. On success the built projects are stored under BuildStage.BuiltProjects and become the
 * task's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Launch.Stages;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Controller.LaunchStages.Build
{
  public abstract class ContinuousTestingBuildStageBase : UnitTestLaunchStage.WithDefaultScheduler
  {
    [NotNull] private readonly IUnitTestLaunch myLaunch;
    [NotNull] private readonly IThreading myThreading;

    protected ContinuousTestingBuildStageBase([NotNull] IUnitTestLaunch launch, [NotNull] IThreading threading)
    {
      myLaunch = launch ?? throw new ArgumentNullException(nameof(launch));
      myThreading = threading ?? throw new ArgumentNullException(nameof(threading));
    }

    public override Task Run(CancellationToken onCancel, CancellationToken onAbort)
    {
      myLaunch.StageStatus.Value = UnitTestLaunchStageStatus.Starting;

      // On every path below, this source is completed exactly once: canceled, faulted or given the
      // set of successfully built projects.
      var buildTaskCompletionSource = new TaskCompletionSource<IEnumerable<IProject>>();
      // Only onCancel is passed on; onAbort is not used by this stage.
      var obtainSolutionBuilderRequestTask = ObtainSolutionBuilderRequest(onCancel);
      obtainSolutionBuilderRequestTask.ContinueWith(t =>
        {
          if (t.IsCanceled)
          {
            buildTaskCompletionSource.SetCanceled();
            return;
          }

          // A failure to obtain the request sets Error status and writes all flattened inner
          // exception messages, one per line.
          if (t.Exception != null)
          {
            myLaunch.StageStatus.Value = UnitTestLaunchStageStatus.Error;
            myLaunch.Output.Error("Failed to start build: {0}",
              StringUtil.Join(t.Exception.Flatten().InnerExceptions.Select(e => e.Message), Environment.NewLine));
            buildTaskCompletionSource.SetException(t.Exception);
            return;
          }

          var request = t.Result;
          request.ContinueWith(request.Lifetime, r =>
          {
            if (r.HasCancelled.Value)
            {
              buildTaskCompletionSource.SetCanceled();
              return;
            }

            string errorMessage = null;

            // Projects are split by their HasErrors flag. Only the error-free ones count as built.
            var successfullyBuiltProjects = request.Projects.Where(x => !x.HasErrors.Value).Select(x => x.Project)
              .ToJetHashSet();
            var erroredProjects = request.Projects.Where(x => x.HasErrors.Value).Select(x => x.Project)
              .ToJetHashSet();

            // Order of precedence: per-project errors, then request-level errors, then a skipped
            // build. For example, if A builds and B fails, the message is "The build of project B
            // failed" and the stage fails even though A built.
            if (erroredProjects.Count > 0)
              errorMessage = StringUtil.Join(
                erroredProjects.Select(p => string.Format("The build of project {0} failed", p.Name)), Environment.NewLine);
            else if (request.HasErrors.Value)
              errorMessage = "Build failed";
            else if (request.Skipped.Value)
              errorMessage = "Build skipped";

            // A null message means no failure case matched, so the build counts as successful.
            if (!errorMessage.IsNullOrEmpty())
            {
              myLaunch.StageStatus.Value = UnitTestLaunchStageStatus.Error;
              myLaunch.Output.Error("Build failed: {0}", errorMessage);
              buildTaskCompletionSource.SetException(new ApplicationException(errorMessage));
              return;
            }

            myLaunch.StageStatus.Value = UnitTestLaunchStageStatus.Done;
            myLaunch.Output.Info("{0} projects built", successfullyBuiltProjects.Count);
            myLaunch.Output.Verbose(
              StringUtil.Join(successfullyBuiltProjects.Select(p => "    " + p.Name), Environment.NewLine));
            // Stored on the launch so later launch stages can read which projects were built.
            myLaunch.PutData(BuildStage.BuiltProjects, successfullyBuiltProjects);

            buildTaskCompletionSource.SetResult(successfullyBuiltProjects);
          });

        },
        CancellationToken.None, TaskContinuationOptions.None, myThreading.Tasks.Scheduler);

      return buildTaskCompletionSource.Task;
    }

    /// <summary>
    /// Receives Run's onCancel token.
    /// </summary>
    protected abstract Task<SolutionBuilderRequest> ObtainSolutionBuilderRequest(CancellationToken token);
  }
}
