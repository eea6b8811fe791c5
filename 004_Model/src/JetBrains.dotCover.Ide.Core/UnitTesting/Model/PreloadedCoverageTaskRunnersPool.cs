/*
 * Keeps a pool of coverage test runner processes started ahead of time, one per runner
 * configuration, so a test run can take an already started runner. While a workspace is bound and
 * the UsePreloadedCoverageTaskRunners setting is true, signals from every configurator are
 * grouped. Each burst rebuilds the wanted configuration list on a free thread, then reconciles the
 * pool on the main thread, starting missing runners and killing obsolete ones. GetRunner hands out
 * the stored runner for a path and stores a new one in its place. When the setting or workspace
 * goes away, Clear kills all runners. Access to the runner dictionary is serialized by a single
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.changes;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.ProfilerLauncher.Model.Interface;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.ProfilingInstance;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  [SolutionComponent]
  public class PreloadedCoverageTaskRunnersPool : IPreloadedCoverageTaskRunnersPool
  {
#region Dependencies

    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly ILogger myLogger;
    [NotNull] private readonly TaskRunnerAgentEventsListenerInterceptor myAgentEventsListenerInterceptor;
    [NotNull] private readonly IUnitTestAgentManager myUnitTestAgentManager;
    [NotNull] private readonly IUnitTestServer myUnitTestServer;
    [NotNull] private readonly IEnumerable<IPreloadedRunnerConfigurator> myRunnerConfigurators;
    [NotNull] private readonly IConfigurationFactory myCoverageConfigurationFactory;
    [NotNull] private readonly IProfilerLauncher myProfilerLauncher;
    [NotNull] private readonly IThreading myThreading;

#endregion

#region Line state

    /// <summary>
    /// Guards every read and write of myRunners, which the main thread and GetRunner callers on
    /// other threads both touch.
    /// </summary>
    [NotNull] private readonly object myLock = new object();
    /// <summary>
    /// Maps each configuration to the task that creates its runner; a stored runner has not yet
    /// been handed out.
    /// </summary>
    private readonly IDictionary<PreloadedCoverageTaskRunnerConfiguration, Task<IPreloadedCoverageTaskRunner>> myRunners;
    /// <summary>
    /// Belongs to the newest reconfiguration request; cancelling it keeps an older list from being
    /// applied after a newer one was asked for.
    /// </summary>
    [CanBeNull] private CancellationTokenSource myUpdateRunnersListCts;

#endregion

    public PreloadedCoverageTaskRunnersPool(
      [NotNull] Lifetime lifetime,
      [NotNull] ILogger logger,
      [NotNull] ISolution solution,
      [NotNull] TaskRunnerAgentEventsListenerInterceptor agentEventsListenerInterceptor,
      [NotNull] IUnitTestAgentManager unitTestAgentManager,
      [NotNull] IUnitTestServer unitTestServer,
      [NotNull] IEnumerable<IPreloadedRunnerConfigurator> runnerConfigurators,
      [NotNull] IConfigurationFactory coverageConfigurationFactory,
      [NotNull] IProfilerLauncher profilerLauncher,
      [NotNull] ISolutionCoverageWorkspaceController solutionCoverageWorkspaceController,
      [NotNull] ISettingsStore settingsStore,
      [NotNull] IThreading threading)
    {
      myLifetime = lifetime;
      myLogger = logger;
      myAgentEventsListenerInterceptor = agentEventsListenerInterceptor;
      myUnitTestAgentManager = unitTestAgentManager;
      myUnitTestServer = unitTestServer;
      myRunnerConfigurators = runnerConfigurators;
      myCoverageConfigurationFactory = coverageConfigurationFactory;
      myProfilerLauncher = profilerLauncher;
      myThreading = threading;

      myRunners = new Dictionary<PreloadedCoverageTaskRunnerConfiguration, Task<IPreloadedCoverageTaskRunner>>();

      // Live binding, so the setting property below follows later changes to the setting.
      var contextBoundSettingsStore = settingsStore.BindToContextLive(lifetime, ContextRange.Smart(solution.ToDataContext()));
      var usePreloadedCoverageTaskRunners = contextBoundSettingsStore.GetValueProperty(lifetime,
        (GeneralSettingsKey key) => key.UsePreloadedCoverageTaskRunners);

      solutionCoverageWorkspaceController.AdviseBoundToWorkspace(lifetime, (ILocalWorkspace workspace, Lifetime workspaceLifetime) =>
      {
        // This lifetime lasts only while the workspace is bound and the setting is true; its end,
        // for either reason, runs Clear so no preloaded process outlives it.
        usePreloadedCoverageTaskRunners.WhenTrue(workspaceLifetime, usePreloadedRunnersLifetime =>
        {
          usePreloadedRunnersLifetime.AddAction(Clear);

          // Signals arriving within one second of each other are merged, so a burst of project or
          // test changes costs a single reconfiguration.
          var reconfigurationRequired = threading.CreateGroupingEvent(
            usePreloadedRunnersLifetime,
            "PreloadedCoverageTaskRunnersPool.ReconfigurationRequired",
            TimeSpan.FromSeconds(1),
            null);
          reconfigurationRequired.Outgoing.Advise(usePreloadedRunnersLifetime, OnRunnersReconfigurationRequired);

          foreach (var runnerConfigurator in myRunnerConfigurators)
          {
            runnerConfigurator.ReconfigurationRequired.Advise(usePreloadedRunnersLifetime, reconfigurationRequired.FireIncoming);
          }

          // Builds the initial pool at once, without waiting for a configurator to signal.
          threading.ExecuteOrQueueEx(usePreloadedRunnersLifetime, "PreloadedCoverageTaskRunnersPool.Initialize", OnRunnersReconfigurationRequired);
        });
      });
    }

    /// <summary>
    /// Returns the stored runner for the path, or starts one now if none matches; either way a
    /// fresh runner is then started under the same configuration so the next caller also finds one
    /// ready.
    /// </summary>
    public Task<IPreloadedCoverageTaskRunner> GetRunner(FileSystemPath runnerPath)
    {
      lock (myLock)
      {
        // Matches on RunnerPath only. When nothing matches, FirstOrDefault yields a default pair
        // whose Value is null, which selects the creation branch.
        var existing = myRunners.FirstOrDefault(kvp => Equals(kvp.Key.RunnerPath, runnerPath));

        Task<IPreloadedCoverageTaskRunner> result;
        PreloadedCoverageTaskRunnerConfiguration config;

        if (existing.Value == null)
        {
          myLogger.Info("Preloaded runner not found for {0}. Creating now", runnerPath.Name);

          config = CreateRunnerConfiguration(runnerPath);
          result = CreateRunnerAsync(config);
        }
        else
        {
          config = existing.Key;
          result = existing.Value;
        }

        // Replaces the entry just handed out; when nothing was found, this adds a second runner,
        // so a miss starts two processes: one returned, one kept.
        myRunners[config] = CreateRunnerAsync(config);
        return result;
      }
    }

    private void Clear()
    {
      // Stops a pending list update so it cannot refill the pool after it is emptied.
      myUpdateRunnersListCts?.Cancel();
      myUpdateRunnersListCts = null;

      lock (myLock)
      {
        foreach (var runnerTask in myRunners.Values)
        {
          // Runners still starting are killed once they finish; faulted or cancelled tasks have
          // nothing to kill.
          runnerTask.ContinueWith(task => task.Result.ProfilingInstance.KillAllCores(), TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        myRunners.Clear();
      }
    }

    private void OnRunnersReconfigurationRequired()
    {
      myUpdateRunnersListCts?.Cancel();
      myUpdateRunnersListCts = new CancellationTokenSource();

      // Each configurator returns its options; the Cartesian product picks one option from each,
      // and every combination becomes one merged configuration. For example, 2 options from one
      // configurator and 3 from another give 6 configurations.
      var createListTask = myThreading.Tasks.StartNew(myLifetime, Scheduling.FreeThreaded, () =>
      {
        var configurationOptionsForAllRunners = myRunnerConfigurators.Select(
          configurator => configurator.CreateConfigurations().AsIList()).AsIList();

        return CartesianProduct.Compute(configurationOptionsForAllRunners).Select(
          (IEnumerable<PreloadedCoverageTaskRunnerConfiguration> items) => new PreloadedCoverageTaskRunnerConfiguration(items)).ToList();
      });

      // Failures while building the list are only logged; the pool then stays as it was.
      createListTask.ContinueWith(t => myLogger.LogAggregatedException(t.Exception, false), TaskContinuationOptions.OnlyOnFaulted);

      // Runs on the main thread, and only if no newer request has cancelled this token in the
      // meantime.
      createListTask.ContinueWith(
        (t, s) => UpdateRunnersList(t.Result),
        null,
        myUpdateRunnersListCts.Token,
        TaskContinuationOptions.OnlyOnRanToCompletion,
        myThreading.Tasks.GuardedMainThreadScheduler);
    }

    /// <summary>
    /// Used for a path with no pooled runner: starts from the path alone and lets every
    /// configurator fill in its part.
    /// </summary>
    private PreloadedCoverageTaskRunnerConfiguration CreateRunnerConfiguration(FileSystemPath runnerPath)
    {
      var configuration = new PreloadedCoverageTaskRunnerConfiguration { RunnerPath = runnerPath };

      foreach (var configurator in myRunnerConfigurators)
      {
        configurator.AdjustConfiguration(configuration);
      }

      return configuration;
    }

    /// <summary>
    /// Reconciles the pool with the wanted set. For example, a pool holding A and B with A and C
    /// wanted ends with A kept, C started and B killed: 1 created, 1 killed, total 2.
    /// </summary>
    private void UpdateRunnersList(IEnumerable<PreloadedCoverageTaskRunnerConfiguration> availableConfigurations)
    {
      lock (myLock)
      {
        var runnersCreated = 0;
        var runnersKilled = 0;

        var availableConfigurationsSet = availableConfigurations.ToJetHashSet();
        foreach (var configuration in availableConfigurationsSet)
        {
          // Configurations already in the pool keep their running process.
          if (!myRunners.TryGetValue(configuration, out _))
          {
            runnersCreated ++;
            myRunners[configuration] = CreateRunnerAsync(configuration);
          }
        }

        // Snapshot, because entries are removed from the dictionary inside the loop.
        var runners = myRunners.ToList();

        foreach (var entry in runners)
        {
          if (!availableConfigurationsSet.Contains(entry.Key))
          {
            runnersKilled ++;
            entry.Value.ContinueWith(task =>
              {
                var runner = task.Result;
                myLogger.Verbose("Preloaded runner configuration does not exist anymore. Id: {0}, Pid {1}", runner.Id, runner.ProfilingInstance.ProcessId);
                runner.ProfilingInstance.KillAllCores();
              },
              TaskContinuationOptions.OnlyOnRanToCompletion);

            // Removed at once, so GetRunner can no longer hand out a runner that is about to be
            // killed.
            myRunners.Remove(entry.Key);
          }
        }

        myLogger.Info("Runner list updated: {0} runners created, {1} runners killed. Total runners: {2}", runnersCreated, runnersKilled, myRunners.Count);
      }
    }

    /// <summary>
    /// Starts the runner process on a free thread under the pool lifetime; the returned task is
    /// what callers and the dictionary hold.
    /// </summary>
    private Task<IPreloadedCoverageTaskRunner> CreateRunnerAsync(PreloadedCoverageTaskRunnerConfiguration runnerConfiguration)
    {
      var task = myThreading.Tasks.StartNew<IPreloadedCoverageTaskRunner>(
        myLifetime,
        Scheduling.FreeThreaded,
        () => new PreloadedCoverageTaskRunner(
          runnerConfiguration,
          myAgentEventsListenerInterceptor,
          myCoverageConfigurationFactory,
          myProfilerLauncher,
          myUnitTestServer.PortNumber,
          myUnitTestAgentManager.GetLoggingFolderInternal()));

      // A startup failure is only logged; the faulted task stays in place and whoever holds it
      // sees the exception.
      task.ContinueWith(t =>
      {
        myLogger.Warn("Failed to start preloaded coverage task runner {0}", runnerConfiguration.RunnerPath);
        myLogger.LogAggregatedException(t.Exception, true);
      }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, myThreading.Tasks.Scheduler);

      return task;
    }
  }
}
