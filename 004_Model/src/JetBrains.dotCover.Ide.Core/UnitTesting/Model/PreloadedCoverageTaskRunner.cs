/*
 * Starts a coverage-profiled unit test runner process ahead of time and later hands it a test run
 * once both the run and the runner are ready. The configurator builds runner configurations from
 * the solution's attribute and coverage filters and raises its signal when those filters change.
 * The runner makes a unique id, passes it on the runner's command line, and listens for an agent
 * connecting with that id. BindWithRun and the agent-connected handler share the bound run id and
 * remote channel under one lock. Whichever of the two happens second calls ContinueRun.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.ProfilerLauncher.Model.Interface;
using JetBrains.dotCover.Ide.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Shared.SolutionModel.Url;
using JetBrains.Profiler.Configuration.Options;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.ProfilingInstance;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Logging;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  /// <summary>
  /// Supplies the filter part of a preloaded runner configuration, re-reading the filters provider
  /// on every call rather than caching the sets.
  /// </summary>
  [SolutionComponent]
  public class CoverageFiltersPreloadedRunnerConfigurator : IPreloadedRunnerConfigurator
  {
    private readonly ISolutionFiltersProvider myFiltersProvider;

    public CoverageFiltersPreloadedRunnerConfigurator(ISolutionFiltersProvider filtersProvider, ILogger logger, Lifetime lifetime)
    {
      myFiltersProvider = filtersProvider;
      // The filters-changed signal is reused directly, so each filter change means existing
      // preloaded runners need reconfiguring; LogFirings logs each firing for the component's
      // lifetime.
      ReconfigurationRequired = filtersProvider.FiltersChanged;
      ReconfigurationRequired.LogFirings(lifetime, logger);
    }


    public ISimpleSignal ReconfigurationRequired { get; private set; }
    
    public IEnumerable<PreloadedCoverageTaskRunnerConfiguration> CreateConfigurations()
    {
      // Only the two filter sets are filled in here; RunnerPath and UseNgenImages stay null so
      // that the merging constructor can take them from another configuration.
      return new[] { new PreloadedCoverageTaskRunnerConfiguration
      {
        AttributeFilters = myFiltersProvider.GetAttributeFilters(),
        CoverageFilters = myFiltersProvider.GetCoverageFilters(),
      } };
    }

    public void AdjustConfiguration(PreloadedCoverageTaskRunnerConfiguration configuration)
    {
      configuration.AttributeFilters = myFiltersProvider.GetAttributeFilters();
      configuration.CoverageFilters = myFiltersProvider.GetCoverageFilters();
    }
  }
  
  internal class PreloadedCoverageTaskRunner : IPreloadedCoverageTaskRunner, IProfilerResultsHandler
  {
    private readonly TaskRunnerAgentEventsListenerInterceptor myAgentEventsListenerInterceptor;
    private readonly object mySyncObject = new object();
    private readonly ILogger myLogger;
    private readonly LifetimeDefinition myLifetimeDefinition;
    private readonly string myId;

    private string myBoundRunId;
    private IRemoteChannel myRemoteChannel;


    public PreloadedCoverageTaskRunner(
      PreloadedCoverageTaskRunnerConfiguration runnerConfiguration,
      TaskRunnerAgentEventsListenerInterceptor agentEventsListenerInterceptor,
      IConfigurationFactory coverageConfigurationFactory,
      IProfilerLauncher profilerLauncher,
      int unitTestServerPort,
      string logFolder)
    {
      myAgentEventsListenerInterceptor = agentEventsListenerInterceptor;
      myLogger = Logger.GetLogger(GetType());

      // Every resource made below is tied to this lifetime, and terminating it in the catch block
      // keeps a failed constructor from leaving the listener registered.
      myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance);
      try
      {
        // The id is created before the listener is added and before the command line is built,
        // because the same string is matched later in HandleAgentConnectedEvent.
        myId = Guid.NewGuid().ToString();
        agentEventsListenerInterceptor.AddListener(myLifetimeDefinition.Lifetime, HandleAgentConnectedEvent);
        // This must be assigned before CreateCoverageConfiguration, which reads SymbolSearchPath
        // as the only symbol search path.
        SymbolSearchPath = TemporaryDirectoriesHelper.CreateTemporaryDirectory(myLifetimeDefinition.Lifetime, RelativePath.Empty.Combine("CoverageSymbolsCache").Combine(myId));
        var coverageConfiguration = CreateCoverageConfiguration(coverageConfigurationFactory, runnerConfiguration, unitTestServerPort, logFolder);
        ProfilingInstance = profilerLauncher.StartProfiling(coverageConfiguration, this, null, null);
        myLogger.Info("Created preloaded task runner {0}. Process Id: {1}", myId, ProfilingInstance.ProcessId);
      }
      catch (Exception)
      {
        myLifetimeDefinition.Terminate();
        throw;
      }
    }

    public IMeasureProfilingInstance ProfilingInstance { get; private set; }
    public string SymbolSearchPath { get; private set; }
    public string Id => myId;
    

    /// <summary>
    /// Rejects binding once OnProfilingFinished has terminated the lifetime. If the agent has not
    /// connected yet, only the run id is stored and HandleAgentConnectedEvent continues the run
    /// later; ContinueRun is called outside the lock.
    /// </summary>
    public void BindWithRun(string runId)
    {
      if (myLifetimeDefinition.IsTerminated)
        throw new ApplicationException("Test runner process is already stopped");
      
      myLogger.Info("Bind preloaded task runner {0} with run {1}", myId, runId);

      lock (mySyncObject)
      {
        myBoundRunId = runId;
        if (myRemoteChannel == null)
          return;
      }
      
      myAgentEventsListenerInterceptor.ContinueRun(runId, myRemoteChannel);
    }


    private ICoverageConfiguration CreateCoverageConfiguration(
      IConfigurationFactory coverageConfigurationFactory,
      PreloadedCoverageTaskRunnerConfiguration runnerConfiguration,
      int unitTestServerPort,
      string logFolder)
    {
      var coverageConfiguration = coverageConfigurationFactory.CreateConfiguration(ConfigurationContext.UnitTesting);
      var commandLine = TaskRunnerCommandLineBuilder.BuildCommandLine(myId, unitTestServerPort, logFolder);
      // The runner executable is launched as a standalone process, with its own directory as the
      // working directory.
      coverageConfiguration.SetStandaloneArgument(runnerConfiguration.RunnerPath.FullPath, commandLine, runnerConfiguration.RunnerPath.Directory.FullPath, true, null);
      coverageConfiguration.SetControlKindSettings(ControlKind.UnitTest, null);
      // All built-in symbol search sources are turned off, so only the per-runner temporary
      // directory set on the next line is searched.
      coverageConfiguration.SetSymbolSearchPolicy(false, false, false);
      coverageConfiguration.SetSymbolSearchPaths(new[] { SymbolSearchPath});
      coverageConfiguration.SetAttributeFilters(runnerConfiguration.AttributeFilters);
      coverageConfiguration.SetFilters(runnerConfiguration.CoverageFilters);
      coverageConfiguration.SetFinishProfilingAutomaticallyTimeout(1);
      // When UseNgenImages is null, the factory's setting is left unchanged.
      if (runnerConfiguration.UseNgenImages.HasValue)
        coverageConfiguration.SetUseNGenImages(runnerConfiguration.UseNgenImages.Value);
      return coverageConfiguration;
    }


    /// <summary>
    /// Returns false for connections whose id belongs to another runner. For this runner it stores
    /// the channel and, if BindWithRun has already stored a run id, continues that run at once.
    /// </summary>
    private bool HandleAgentConnectedEvent(string connectedId, IRemoteChannel remoteChannel)
    {
      if (connectedId != myId)
        return false;

      lock (mySyncObject)
      {
        myRemoteChannel = remoteChannel;
        if (string.IsNullOrEmpty(myBoundRunId))
          return true;
      }

      myAgentEventsListenerInterceptor.ContinueRun(myBoundRunId, remoteChannel);

      return true;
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
    }


    public void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo processInfo)
    {
    }


    /// <summary>
    /// Terminating the lifetime removes the agent listener, ends the lifetime of the symbol
    /// directory, and makes any later BindWithRun throw.
    /// </summary>
    public void OnProfilingFinished(ExitCodeGetter exitCodeGetter)
    {
      myLogger.Info("Preloaded task runner finished: {0}", myId);
      myLifetimeDefinition.Terminate();
    }
  }
}
