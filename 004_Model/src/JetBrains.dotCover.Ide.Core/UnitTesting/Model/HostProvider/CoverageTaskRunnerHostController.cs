/*
 * Runs unit test runs under the coverage profiler and hands the coverage snapshots they produce to
 * a local coverage workspace for analysis. The constructor binds the solution coverage workspace
 * asynchronously and aborts the launch if binding does not complete. Each run starts profiling in
 * one of two ways: through a preloaded runner, or by building a coverage configuration from the
 * run's control-kind settings and launching the profiler. A ProfilerResultsHandler sends profiler
 * events back to OnProfilerSnapshotDone and OnProfilingFinished. Those methods record snapshot
 * paths per run id under a lock and queue processing on the cumulative snapshot scheduler.
 * BeforeLaunchFinished stops further processing, waits for the session's analysis, reports errors
 * and deletes the recorded snapshot files, while cancellation or abort makes later snapshots be
 * deleted instead of processed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.TaskExecution;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Common.UnitTesting.ControlKindProviders.ControlKindProviders;
using JetBrains.Common.UnitTesting.HostController;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Core.Infrastructure.Model.Interface;
using JetBrains.dotCover.Core.ProfilerLauncher.Model.Interface;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.DataAccess.SnapshotCore.Dal.Interface;
using JetBrains.dotCover.Ide.Core.EvaluationTracker.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.UnitTesting.ClientController;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;
using JetBrains.ProfilingInstance;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.Snapshot.Interface.Storage;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework.DotNetCore;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Strategy;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.HostProvider
{
  internal class CoverageTaskRunnerHostController : ProfilerTaskRunnerHostController
  {
    private readonly ISolutionCoverageWorkspaceController mySolutionCoverageWorkspaceController;
    private readonly ISolutionCoverageThreading mySolutionCoverageThreading;
    private readonly IUnitTestSessionSnapshotGroupsInfoProvider mySnapshotGroupsInfoProvider;
    private readonly IConfigurationFactory myConfigurationFactory;
    private readonly IConfiguratorFacade myConfiguratorFacade;
    private readonly IProfilerLauncher myProfilerLauncher;
    private readonly IPreloadedCoverageTaskRunnersPool myPreloadedCoverageTaskRunnersPool;
    private readonly IControlKindProvider myControlKindProvider;
    private readonly IThreading myThreading;
    private readonly IContextBoundSettingsStore mySolutionBoundSettingsStore;
    private readonly ICommandLineParametersProvider myCommandLineParametersProvider;
    private readonly ICoverageSnapshotManager myCoverageSnapshotManager;
    private readonly CoverageFilterSet myCoverageFilters;
    private readonly AttributeFilterSet myAttributeFilters;
    private readonly INotificationsSink mySessionNotificationsSink;
    /// <summary>
    /// Run id to symbols cache folder. It is filled by both the preloaded and the configured start
    /// paths and read by CustomizeConfiguration; entries are added together with Launch.Lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> myRunIdToSymbolSearchPath;
    /// <summary>
    /// Snapshot paths received per run id. Every access is made under a lock on this map, because
    /// profiler callbacks and BeforeLaunchFinished reach it from different threads.
    /// </summary>
    private readonly OneToListMap<string, FileSystemPath> mySnapshotsByRunIds;

    /// <summary>
    /// Set once by BeforeRunCancelledOrAborted. Once it is true, snapshot callbacks delete or drop
    /// their results instead of processing them.
    /// </summary>
    private bool myCoverageAnalisysCancelledOrAborted;
    /// <summary>
    /// Set by BeforeLaunchFinished. Processing tasks queued earlier but not yet run check it and
    /// then do nothing.
    /// </summary>
    private bool myStopProcessingSnapshots;

    public CoverageTaskRunnerHostController(string hostId,
      ILogger logger,
      IUnitTestLaunch launch,
      ProfilerPacketHandler profilerPacketHandler,
      IFiltersProvider filtersProvider,
      ISolutionCoverageWorkspaceController solutionCoverageWorkspaceController,
      ISolutionCoverageThreading solutionCoverageThreading,
      IUnitTestSessionNotificationSinksRegistry notificationSinksRegistry,
      IUnitTestSessionSnapshotGroupsInfoProvider snapshotGroupsInfoProvider,
      ILocalWorkspaceFactory localWorkspaceFactory,
      IEvaluationTrackerFacade evaluationTrackerFacade,
      IConfigurationFactory configurationFactory,
      IConfiguratorFacade configuratorFacade,
      IProfilerLauncher profilerLauncher,
      IPreloadedCoverageTaskRunnersPool preloadedCoverageTaskRunnersPool,
      IControlKindProvider controlKindProvider,
      IContextBoundSettingsStore solutionBoundSettingsStore,
      ICommandLineParametersProvider commandLineParametersProvider,
      ICoverageSnapshotManager coverageSnapshotManager,
      IThreading threading)
      : base(logger, launch, profilerPacketHandler, threading)
    {
      HostId = hostId;
      mySolutionCoverageWorkspaceController = solutionCoverageWorkspaceController;
      mySolutionCoverageThreading = solutionCoverageThreading;
      mySnapshotGroupsInfoProvider = snapshotGroupsInfoProvider;
      myConfigurationFactory = configurationFactory;
      myConfiguratorFacade = configuratorFacade;
      myProfilerLauncher = profilerLauncher;
      myPreloadedCoverageTaskRunnersPool = preloadedCoverageTaskRunnersPool;
      myControlKindProvider = controlKindProvider;
      mySolutionBoundSettingsStore = solutionBoundSettingsStore;
      myCommandLineParametersProvider = commandLineParametersProvider;
      myCoverageSnapshotManager = coverageSnapshotManager;
      myThreading = threading;
      myCoverageFilters = filtersProvider.GetCoverageFilters();
      myAttributeFilters = filtersProvider.GetAttributeFilters();
      myRunIdToSymbolSearchPath = new ConcurrentDictionary<string, string>();
      mySnapshotsByRunIds = new OneToListMap<string, FileSystemPath>();

      // This message is paired with the "Initializing external storage" result that LogTaskResult
      // writes once binding ends.
      Launch.Output.Info(FormatLaunchOutputMessage("Initializing external storage"));

      var workspaceBindingTask = mySolutionCoverageWorkspaceController.BindToWorkspaceAsync<ILocalWorkspace>(localWorkspaceFactory);
      // NotOnRanToCompletion runs this continuation only when binding faults or is canceled, so a
      // failed workspace bind ends the whole launch.
      workspaceBindingTask.ContinueWith(_ => ForceAbortLaunch(), CancellationToken.None,
        TaskContinuationOptions.NotOnRanToCompletion, threading.Tasks.Scheduler);

      // Runs on the same scheduler as snapshot processing and BeforeLaunchFinished. CatchSilent
      // keeps a failed bind from throwing out of this task, so the outcome is only logged.
      myThreading.Tasks.Factory.StartNew(() =>
        {
          Logger.CatchSilent(workspaceBindingTask.Wait);
          LogTaskResult("Initializing external storage", workspaceBindingTask);
        },
        CancellationToken.None,
        TaskCreationOptions.None,
        mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler);

      mySessionNotificationsSink = notificationSinksRegistry.GetOrCreateNotificationsSink(launch.Session);
      // Clears the errors and warnings of the previous launch in the same session before this one
      // can add its own.
      mySessionNotificationsSink.ClearErrorsAndWarnings();
      // The progress notification is tied to Launch.Lifetime, so it disappears when the launch
      // ends.
      mySessionNotificationsSink.AddOperationNotification("Coverage analysis is in progress", Launch.Lifetime);

      evaluationTrackerFacade.FireEntityUsedSignal();
      controlKindProvider.RegisterLaunch(launch, ControlKindProviderMode.UnitTesting);
    }

    public sealed override string HostId { get; }
    public sealed override TaskRunnerClientControllerInfo ClientControllerInfo =>
      new TaskRunnerClientControllerInfo(typeof(CoverageTaskRunnerClientController));

    /// <summary>
    /// The preloaded path is used only when all three hold: the strategy is out-of-process, it
    /// supports preloading, and the solution setting allows it. Otherwise a three-stage chain runs:
    /// control-kind settings on the task scheduler, the configuration on the main thread, then the
    /// profiler start. Each stage uses OnlyOnRanToCompletion, so if a stage fails the later stages
    /// are canceled and the returned task ends canceled rather than faulted.
    /// </summary>
    protected sealed override Task<IMeasureProfilingInstance> StartTaskRunnerProfiling(IUnitTestRun run,
      FileSystemPath runnerPath, string runnerCommandLineArgs,
      FileSystemPath workingDirectory, IUnitTestRunStrategy strategy)
    {
      var profilerResultsHandler = new ProfilerResultsHandler(run, OnProfilerLogDone, OnProfilerSnapshotDone,
        OnProfilingFinished, false);

      if (strategy is IOutOfProcessUnitTestRunStrategy outOfProcessStrategy && outOfProcessStrategy.SupportsPreloading() &&
          mySolutionBoundSettingsStore.GetValue<GeneralSettingsKey, bool>(key => key.UsePreloadedCoverageTaskRunners))
        return GetPreloadedTaskRunnerProfilingInstance(run.Id, runnerPath, profilerResultsHandler);

      var controlKindSettingsTask = myThreading.Tasks.Factory.StartNew(
        () => myControlKindProvider.GetSettings(run),
        CancellationToken.None,
        TaskCreationOptions.None,
        myThreading.Tasks.Scheduler);

      // The configuration stage runs on the main-thread scheduler; the next stage goes back to the
      // pooled scheduler to start profiling.
      var coverageConfigurationTask = controlKindSettingsTask.ContinueWith(
        task => CreateTaskRunnerCoverageConfiguration(run.Id, runnerPath, runnerCommandLineArgs, workingDirectory,
          task.Result, strategy),
        CancellationToken.None,
        TaskContinuationOptions.OnlyOnRanToCompletion,
        myThreading.Tasks.UnguardedMainThreadScheduler);

      return coverageConfigurationTask.ContinueWith(
        task => myProfilerLauncher.StartProfiling(task.Result, profilerResultsHandler),
        CancellationToken.None,
        TaskContinuationOptions.OnlyOnRanToCompletion,
        myThreading.Tasks.Scheduler);
    }

    /// <summary>
    /// Mirrors the task runner chain, but passes true for the Metro flag so snapshots get moved to
    /// a temp file. No preloading or symbols cache folder is involved.
    /// </summary>
    [NotNull]
    protected override Task<IMeasureProfilingInstance> StartMetroTestsProfiling(IUnitTestRun run,
      [NotNull] string packageFullName)
    {
      var profilerResultsHandler = new ProfilerResultsHandler(run, OnProfilerLogDone, OnProfilerSnapshotDone,
        OnProfilingFinished, true);

      var controlKindSettingsTask = myThreading.Tasks.Factory.StartNew(
        () => myControlKindProvider.GetSettings(run),
        CancellationToken.None,
        TaskCreationOptions.None,
        myThreading.Tasks.Scheduler);

      var coverageConfigurationTask = controlKindSettingsTask.ContinueWith(
        task => CreateMetroTestsCoverageConfiguration(packageFullName, task.Result),
        CancellationToken.None,
        TaskContinuationOptions.OnlyOnRanToCompletion,
        myThreading.Tasks.UnguardedMainThreadScheduler);

      return coverageConfigurationTask.ContinueWith(
        task => myProfilerLauncher.StartProfiling(task.Result, profilerResultsHandler),
        CancellationToken.None,
        TaskContinuationOptions.OnlyOnRanToCompletion,
        myThreading.Tasks.Scheduler);
    }

    protected override void BeforeRunCancelled()
    {
      BeforeRunCancelledOrAborted();
    }

    protected override void BeforeRunAborted()
    {
      BeforeRunCancelledOrAborted();
    }

    /// <summary>
    /// The flag check makes the warning appear once even when both cancel and abort are reported
    /// for the same launch.
    /// </summary>
    private void BeforeRunCancelledOrAborted()
    {
      if (myCoverageAnalisysCancelledOrAborted)
        return;

      myCoverageAnalisysCancelledOrAborted = true;

      mySessionNotificationsSink.AddWarningNotification("Coverage analysis was aborted");
    }

    protected override string LaunchOutputPrefix => "Coverage analysis";

    /// <summary>
    /// Queued on the cumulative snapshot scheduler. The returned task is storageTask itself, so
    /// callers do not wait for the logging and snapshot deletion in the continuation below.
    /// </summary>
    public sealed override Task BeforeLaunchFinished()
    {
      var storageTask = myThreading.Tasks.Factory.StartNew(
        () =>
        {
          // Set before waiting, so any ProcessSnapshots task that runs after this point skips its
          // work instead of starting analysis during shutdown.
          myStopProcessingSnapshots = true;

          Launch.Output.Info(FormatLaunchOutputMessage("Waiting for coverage results to be processed"));

          mySolutionCoverageWorkspaceController.ExecuteWithWorkspace<ILocalWorkspace>(
            (workspace, workspaceLifetime) =>
            {
              var sessionsManager = workspace.GetComponent<IUnitTestSessionsManager>();
              var task = sessionsManager.WaitForAnalysisFinishedAsync(Launch.Session.Id);

              // AttachedToParent makes this continuation a child of the task that is running when
              // it is created. When that is the outer StartNew task, a failure of
              // WaitForAnalysisFinishedAsync rethrown here faults storageTask.
              task.ContinueWith(t =>
                {
                  if (t.Exception != null)
                    throw t.Exception;
                }, CancellationToken.None, TaskContinuationOptions.AttachedToParent,
                myThreading.Tasks.Scheduler);
            });
        },
        CancellationToken.None,
        TaskCreationOptions.None,
        mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler);

      // Runs whatever the outcome: it logs the result, turns a failure into a session error that
      // shows the base exception's message, and then deletes the snapshot files.
      storageTask.ContinueWith(t =>
      {
        LogTaskResult("Processing coverage results", t);

        if (t.Exception != null)
          mySessionNotificationsSink.AddErrorNotification(
            $"Failed to process coverage results. {t.Exception.GetBaseException().Message}");

        TryDeleteAllSnapshots();
      }, myThreading.Tasks.Scheduler);

      return storageTask;
    }

    /// <summary>
    /// The symbols cache folder comes from the map; with no entry for the run it stays unset.
    /// Example: shadow copy on and folder "...\CoverageSymbolsCache\r1" gives ShadowCopySymbols
    /// true, while no folder or shadow copy off gives false.
    /// </summary>
    public override void CustomizeConfiguration(IUnitTestRun run, TaskExecutorConfiguration configuration)
    {
      base.CustomizeConfiguration(run, configuration);

      configuration.SymbolsCacheFolder = myRunIdToSymbolSearchPath.GetValueSafe(run.Id);
      configuration.ShadowCopySymbols = configuration.ShadowCopy
                                        && !string.IsNullOrEmpty(configuration.SymbolsCacheFolder);
    }

    /// <summary>
    /// Waits for a runner from the pool for this runner path and adapts it to the current run. The
    /// handler is registered for Launch.Lifetime, so it stops receiving events when the launch
    /// ends.
    /// </summary>
    private Task<IMeasureProfilingInstance> GetPreloadedTaskRunnerProfilingInstance(string runId,
      FileSystemPath runnerPath, IProfilerResultsHandler profilerResultsHandler)
    {
      var preloadedRunnerTask = myPreloadedCoverageTaskRunnersPool.GetRunner(runnerPath);

      return preloadedRunnerTask.ContinueWith(task =>
        {
          // Rethrowing makes the returned task fault when the pool failed to provide a runner,
          // instead of reading Result on a failed task.
          if (task.Exception != null)
            throw task.Exception;

          var taskRunner = task.Result;

          // Records the preloaded runner's own symbol path so CustomizeConfiguration can find it
          // for this run id.
          myRunIdToSymbolSearchPath.Add(Launch.Lifetime, runId, taskRunner.SymbolSearchPath);
          taskRunner.BindWithRun(runId);
          taskRunner.ProfilingInstance.AddProfilerResultsHandler(Launch.Lifetime, profilerResultsHandler);

          return taskRunner.ProfilingInstance;
        },
        myThreading.Tasks.Scheduler);
    }

    /// <summary>
    /// Shared by both start paths. The coverage and attribute filters were read once in the
    /// constructor, so every run in the launch uses the same filters; the NGen setting is read
    /// again on each call.
    /// </summary>
    private ICoverageConfiguration CreateBaseCoverageConfiguration(
      ControlKindSettings controlKindSettings)
    {
      var config = myConfigurationFactory.CreateConfiguration(ConfigurationContext.TaskRunner);

      config.SetFilters(myCoverageFilters);
      config.SetAttributeFilters(myAttributeFilters);
      config.SetControlKindSettings(controlKindSettings.ControlKind, controlKindSettings.RemoteEndPoint);
      config.SetUseNGenImages(
        mySolutionBoundSettingsStore.GetValue<GeneralSettingsKey, bool>(key => key.UseNGenImages));

      return config;
    }

    /// <summary>
    /// Adds the runner command line, a symbol search policy that depends on whether the strategy is
    /// .NET Core, and a per-run symbols cache directory. The configurator may then replace the
    /// whole configuration when additional configuration is requested.
    /// </summary>
    private ICoverageConfiguration CreateTaskRunnerCoverageConfiguration(string runId, FileSystemPath runnerPath,
      string runnerCommandLineArgs, FileSystemPath workingDirectory, ControlKindSettings controlKindSettings,
      IUnitTestRunStrategy strategy)
    {
      var config = CreateBaseCoverageConfiguration(controlKindSettings);

      config.SetStandaloneArgument(runnerPath.FullPath, runnerCommandLineArgs, workingDirectory.FullPath);

      var isDotNetCore = strategy is IDotNetCoreTestRunStrategy;
      config.SetSymbolSearchPolicy(isDotNetCore, false, false);

      config.SetFinishProfilingAutomaticallyTimeout(1);

      // The directory is created under CoverageSymbolsCache/<runId> and tied to Launch.Lifetime.
      // It is both given to the profiler and recorded for CustomizeConfiguration.
      var symbolsCache = TemporaryDirectoriesHelper.CreateTemporaryDirectory(Launch.Lifetime,
        RelativePath.Empty.Combine("CoverageSymbolsCache").Combine(runId));
      config.SetSymbolSearchPaths(new[] {symbolsCache});
      myRunIdToSymbolSearchPath.Add(Launch.Lifetime, runId, symbolsCache);

      if (myConfiguratorFacade.IsAdditionalConfigurationRequested())
        config = myConfiguratorFacade.EditConfiguration(config, ConfigurationContext.TaskRunner);

      return config;
    }

    private ICoverageConfiguration CreateMetroTestsCoverageConfiguration([NotNull] string packageFullName,
      ControlKindSettings controlKindSettings)
    {
      var config = CreateBaseCoverageConfiguration(controlKindSettings);

      config.SetMetroArgument(packageFullName);

      return config;
    }

    /// <summary>
    /// processInfo may be null, in which case the executable suffix is left out of the message.
    /// </summary>
    private void OnProfilerLogDone(LogDoneEventArgs args, ProfileeProcessInfo processInfo)
    {
      Launch.Output.Info(FormatLaunchOutputMessage(
        $"Profiler LogDone event received from {args.LogSource}: {args.LogFile}{(processInfo == null ? "" : $" ({processInfo.Executable})")}"));

      // The profiler log is copied into the main log only at verbose level, on the main guard and
      // with EternalLifetime, so the copy is not tied to the launch.
      if (Logger.IsVerboseEnabled())
        myThreading.Tasks.StartNew(EternalLifetime.Instance, Scheduling.MainGuard, () =>
        {
          LoggingUtils.EmbedProfilerLogIntoMainLog(args.LogFile.FullPath, args.LogSource);
        });
    }

    private void OnProfilerSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo processInfo,
      IUnitTestRun run, bool isMetroTestsRun)
    {
      Launch.Output.Info(FormatLaunchOutputMessage(
        $"Profiler SnapshotDone event received: {args.IndexFile} ({processInfo.Executable})"));

      // After cancel or abort, the snapshot file is deleted right away rather than recorded, so
      // TryDeleteAllSnapshots never sees it.
      if (myCoverageAnalisysCancelledOrAborted)
      {
        Launch.Output.Info(FormatLaunchOutputMessage(
          $"Analysis aborted. Profiler SnapshotDone event was ignored in run {run.Id}"));

        myCoverageSnapshotManager.TryDelete(new FileSystemStorageDescriptor(args.IndexFile));
        return;
      }

      // Metro snapshots are moved to a temp file first. If the move fails, FileSystemPath.Empty is
      // what gets recorded and processed.
      var snapshotPath = isMetroTestsRun ? MoveSnapshotToTempFolder(args.IndexFile) : args.IndexFile;

      // Only the first snapshot of a run is processed here. Example: run r1 gets s1, which is
      // processed alone; s2 then makes the count 2 and returns; OnProfilingFinished later
      // processes s1 and s2 together.
      lock (mySnapshotsByRunIds)
      {
        mySnapshotsByRunIds.AddValue(run.Id, snapshotPath);

        if (mySnapshotsByRunIds[run.Id].Count > 1)
          return;
      }

      ProcessSnapshots(run, new List<FileSystemPath> {snapshotPath});
    }

    /// <summary>
    /// Completes the per-run rule from OnProfilerSnapshotDone. With zero snapshots it only logs,
    /// with one it does nothing because that snapshot was already processed, and with more it
    /// processes the full list.
    /// </summary>
    private void OnProfilingFinished(IUnitTestRun run)
    {
      Launch.Output.Info(FormatLaunchOutputMessage(
        $"Profiler ProfilingFinished event received in run {run.Id}"));

      if (myCoverageAnalisysCancelledOrAborted)
      {
        Launch.Output.Info(FormatLaunchOutputMessage(
          $"Analysis aborted. All coverage snapshots received in run {run.Id} will be dropped"));
        return;
      }

      IReadOnlyCollection<FileSystemPath> snapshots;

      lock (mySnapshotsByRunIds)
      {
        // The list is copied under the lock so later callbacks adding to the map cannot change it
        // while it is being processed.
        snapshots = mySnapshotsByRunIds[run.Id].ToList();
      }

      if (snapshots.IsEmpty())
      {
        Launch.Output.Info(FormatLaunchOutputMessage(
          $"No coverage snapshots were received in run {run.Id}"));
        return;
      }

      if (snapshots.Count > 1)
        ProcessSnapshots(run, snapshots);
    }

    /// <summary>
    /// The group-to-element map is built on the calling thread before queuing. The actual work runs
    /// on the cumulative snapshot scheduler, where it can be skipped by myStopProcessingSnapshots.
    /// </summary>
    private void ProcessSnapshots(IUnitTestRun run, IReadOnlyCollection<FileSystemPath> snapshots)
    {
      var groupNamesToElementIdsMap = mySnapshotGroupsInfoProvider.GetRawSnapshotGroupNamesToElementIdsMap(run);

      myThreading.Tasks.Factory.StartNew(
        () =>
        {
          if (myStopProcessingSnapshots)
            return;

          mySolutionCoverageWorkspaceController.TryExecuteWithWorkspace<ILocalWorkspace>(
            (workspace, workspaceLifetime) =>
            {
              var processSnapshotsTaskName =
                $"Processing coverage snapshots: {StringUtil.Join(snapshots.Select(s => $"'{s}'"), ", ")}";

              Launch.Output.Info(FormatLaunchOutputMessage(processSnapshotsTaskName));

              var sessionsManager = workspace.GetComponent<IUnitTestSessionsManager>();
              var progressTracker = workspace.GetComponent<IWorkspaceProgressTracker>();

              // The progress token is added to the workspace lifetime, so it is released when the
              // workspace goes away.
              var progressId = progressTracker.CreateProgressId(out var progressToken);
              workspaceLifetime.AddAction(progressToken);
              
              var task = sessionsManager.ProcessSnapshotsAsync(
                progressId,
                snapshots.Select(s => s.FullPath).ToList(), 
                Launch.Session.Id, groupNamesToElementIdsMap);

              // The outcome of ProcessSnapshotsAsync is only logged; a failure here does not reach
              // the session notifications.
              task.ContinueWith(t => { LogTaskResult(processSnapshotsTaskName, t); },
                myThreading.Tasks.Scheduler);
            });
        },
        CancellationToken.None,
        TaskCreationOptions.None,
        mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler);
    }

    /// <summary>
    /// Deletes every recorded snapshot path across all runs, including the temp copies of Metro
    /// snapshots, unless the command line asks to keep intermediate data.
    /// </summary>
    private void TryDeleteAllSnapshots()
    {
      if (myCommandLineParametersProvider.KeepIntermediateData)
        return;

      lock (mySnapshotsByRunIds)
      {
        foreach (var snapshotPath in mySnapshotsByRunIds.Values)
          myCoverageSnapshotManager.TryDelete(new FileSystemStorageDescriptor(snapshotPath));
      }
    }

    /// <summary>
    /// On any failure it logs to the launch output and returns FileSystemPath.Empty rather than
    /// throwing, so the snapshot callback always gets a path back.
    /// </summary>
    private FileSystemPath MoveSnapshotToTempFolder(FileSystemPath snapshotFilePath)
    {
      try
      {
        var snapshotLocation = new FileSystemStorageDescriptor(snapshotFilePath);
        var tempSnapshotLocationPath =
          FileSystemDefinition.CreateTemporaryFile(null, ".tmp", "ssc", null);
        var tempSnapshotLocation = new FileSystemStorageDescriptor(tempSnapshotLocationPath);
        myCoverageSnapshotManager.Move(snapshotLocation, tempSnapshotLocation, NullProgressIndicator.Create());

        return tempSnapshotLocationPath;
      }
      catch (Exception e)
      {
        Launch.Output.Error(FormatLaunchOutputMessage(
          $"Failed to move coverage results to the temp folder. {e.Message}"));
        return FileSystemPath.Empty;
      }
    }

    /// <summary>
    /// Checks run in this order: canceled, then not faulted (which counts as done), then faulted. A
    /// faulted task whose base exception is an OperationCanceledException is reported as canceled,
    /// and any other fault is reported with the base exception's message.
    /// </summary>
    private void LogTaskResult(string taskName, Task task)
    {
      if (task.IsCanceled)
      {
        Launch.Output.Info(FormatLaunchOutputMessage($"{taskName} canceled"));
        return;
      }

      if (!task.IsFaulted)
      {
        Launch.Output.Info(FormatLaunchOutputMessage($"{taskName} done"));
        return;
      }

      if (task.Exception != null)
      {
        Logger.LogAggregatedException(task.Exception, true);

        var baseException = task.Exception.GetBaseException();
        if (baseException is OperationCanceledException)
        {
          Launch.Output.Info(FormatLaunchOutputMessage($"{taskName} canceled"));
          return;
        }

        Launch.Output.Error(FormatLaunchOutputMessage(
          $"{taskName} failed: {baseException.Message}"));
        return;
      }

      // Reached only when the task is faulted but exposes no Exception.
      Launch.Output.Error(FormatLaunchOutputMessage($"{taskName} failed"));
    }

    /// <summary>
    /// Binds a run and its Metro flag to the controller's callbacks so profiler events reach them
    /// with that context. Host alerts, core alerts and core connections are ignored.
    /// </summary>
    private class ProfilerResultsHandler : IProfilerResultsHandler
    {
      private readonly IUnitTestRun myRun;
      private readonly Action<LogDoneEventArgs, ProfileeProcessInfo> myOnLogDone;
      private readonly Action<SnapshotDoneEventArgs, ProfileeProcessInfo, IUnitTestRun, bool> myOnSnapshotDone;
      private readonly Action<IUnitTestRun> myOnProfilingFinished;
      private readonly bool myIsMetroTestsRun;

      public ProfilerResultsHandler(IUnitTestRun run, Action<LogDoneEventArgs, ProfileeProcessInfo> onLogDone,
        Action<SnapshotDoneEventArgs, ProfileeProcessInfo, IUnitTestRun, bool> onSnapshotDone,
        Action<IUnitTestRun> onProfilingFinished, bool isMetroTestsRun)
      {
        myRun = run;
        myOnLogDone = onLogDone;
        myOnSnapshotDone = onSnapshotDone;
        myOnProfilingFinished = onProfilingFinished;
        myIsMetroTestsRun = isMetroTestsRun;
      }

      public void OnHostAlert(AlertEventArgs args)
      {
      }

      public void OnCoreAlert(AlertEventArgs args, int processId, string executable)
      {
      }

      public void OnCoreConnected(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo)
      {
      }

      public void OnLogDone(LogDoneEventArgs args, ProfileeProcessInfo processInfo)
      {
        myOnLogDone(args, processInfo);
      }

      public void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo processInfo)
      {
        myOnSnapshotDone(args, processInfo, myRun, myIsMetroTestsRun);
      }

      /// <summary>
      /// The exit code getter is not used; only the run is passed on to the callback.
      /// </summary>
      public void OnProfilingFinished(ExitCodeGetter exitCodeGetter)
      {
        myOnProfilingFinished(myRun);
      }
    }
  }
}
