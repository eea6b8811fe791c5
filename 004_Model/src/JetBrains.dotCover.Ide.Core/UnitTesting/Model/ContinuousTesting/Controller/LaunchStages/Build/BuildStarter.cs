/*
 * Starts one solution build for continuous testing and hands the same task to every caller.
 * GetOrCreateStartBuildTask creates that task under a lock and caches it. The task runs on the
 * main guarded scheduler. If the solution builder already has a running request, it first waits
 * for that request to finish and then starts its own build. StartBuild creates a silent build
 * request under a read lock, registers it with the own-builds registry, executes it and returns
 * it. All scheduled work is bound to the lifetime given to the constructor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.Resources.Shell;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Controller.LaunchStages.Build
{
  internal class BuildStarter : IBuildStarter
  {
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly ISolutionBuilder mySolutionBuilder;
    [NotNull] private readonly SolutionBuilderRequestAdvancedSettings myAdvancedBuildRequestSettings;
    [NotNull] private readonly IContinuousTestingOwnBuildsRegistry myOwnBuildsRegistry;
    [NotNull] private readonly IThreading myThreading;
    [NotNull] private readonly object mySyncObject = new object();

    /// <summary>
    /// Set on the first call and never cleared, so one instance starts at most one build, and later
    /// callers get that build's task even after it has finished or faulted.
    /// </summary>
    [CanBeNull] private Task<SolutionBuilderRequest> myStartBuildTask;

    public BuildStarter(
      Lifetime lifetime, [NotNull] ISolutionBuilder solutionBuilder,
      [NotNull] SolutionBuilderRequestAdvancedSettings advancedBuildRequestSettings,
      IContinuousTestingOwnBuildsRegistry ownBuildsRegistry, IThreading threading)
    {
      myLifetime = lifetime;
      mySolutionBuilder = solutionBuilder;
      myAdvancedBuildRequestSettings = advancedBuildRequestSettings;
      myOwnBuildsRegistry = ownBuildsRegistry;
      myThreading = threading;
    }

    [NotNull]
    public Task<SolutionBuilderRequest> GetOrCreateStartBuildTask()
    {
      lock (mySyncObject)
      {
        // The check and the assignment below sit in the same lock, so two concurrent first callers
        // cannot each schedule a build.
        if (myStartBuildTask != null)
          return myStartBuildTask;

        myStartBuildTask = myThreading.Tasks.StartNew(myLifetime, Scheduling.MainGuard, () =>
          
          {
            var currentRunningRequest = mySolutionBuilder.TryGetCurrentRunningRequest();
            if (currentRunningRequest == null)
              return TaskEx.FromResult(StartBuild());
            
            // Bridges the wait for the running request into the returned task: the outcome of the
            // follow-up StartBuild (exception, cancellation or result) is copied into this source.
            var taskCompletionSource = new TaskCompletionSource<SolutionBuilderRequest>();
            currentRunningRequest.ContinueWith(
              myLifetime, request => myThreading.Tasks.StartNew(myLifetime, Scheduling.MainGuard, () => StartBuild())
                .ContinueWith(t =>
                  {
                    if (t.Exception != null)
                      taskCompletionSource.SetException(t.Exception);
                    else if (t.IsCanceled)
                      taskCompletionSource.SetCanceled();
                    else
                      taskCompletionSource.SetResult(t.Result);
                  }, CancellationToken.None)
            );

            return taskCompletionSource.Task;
          });

        return myStartBuildTask;
      }
    }

    [NotNull]
    private SolutionBuilderRequest StartBuild()
    {
      using (ReadLockCookie.Create())
      {
        var request = mySolutionBuilder.CreateBuildRequest(
          BuildSessionTarget.Build, null, SolutionBuilderRequestSilentMode.FailSilently, myAdvancedBuildRequestSettings);

        // Registration comes before ExecuteBuildRequest, so the request is already in the registry
        // when execution begins.
        myOwnBuildsRegistry.RegisterBuild(request);

        mySolutionBuilder.ExecuteBuildRequest(request);

        return request;
      }
    }
  }
}
