/*
 * Supplies the host that runs continuous-testing sessions under coverage.
 * ContinuousTestingCoverageHostProvider reports itself available unless a test element's own
 * provider rejects it. For each launch it gathers solution components and a settings view bound to
 * the solution, then builds a ContinuousTestingCoverageTaskRunnerHostController. It passes the
 * continuous-testing filter provider rather than the solution-wide one. The controller hands
 * everything to the coverage base controller, refuses Windows Store test profiling through a
 * faulted task, and always turns on shadow copying, choosing its mode from the ShadowCopyAllFiles
 * setting.
 */
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Common.UnitTesting.HostController;
using JetBrains.dotCover.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Core.Infrastructure.Model.Interface;
using JetBrains.dotCover.Core.ProfilerLauncher.Model.Interface;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.DataAccess.SnapshotCore.Dal.Interface;
using JetBrains.dotCover.Ide.Core.EvaluationTracker.Model.Interface;
using JetBrains.dotCover.Ide.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.HostProvider;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.ProfilingInstance;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider
{
  /// <summary>
  /// Coverage host controller for continuous testing; it differs from its base only in refusing
  /// Windows Store profiling and in how CustomizeConfiguration sets up shadow copying.
  /// </summary>
  internal sealed class ContinuousTestingCoverageTaskRunnerHostController :
    CoverageTaskRunnerHostController
  {
    /// <summary>
    /// Solution-bound settings view, queried on every CustomizeConfiguration call rather than
    /// cached, so each run reads the ShadowCopyAllFiles value current at that moment.
    /// </summary>
    [NotNull] private readonly IContextBoundSettingsStore mySolutionBoundSettinsStore;

    /// <summary>
    /// The parameter order differs from the base constructor: controlKindProvider comes last here
    /// but is passed before the settings store in the base call below, so keep the two lists
    /// matched by name when editing either.
    /// </summary>
    public ContinuousTestingCoverageTaskRunnerHostController([NotNull] string hostId,
      [NotNull] ILogger logger,
      [NotNull] IUnitTestLaunch launch,
      [NotNull] ProfilerPacketHandler profilerPacketHandler,
      [NotNull] IFiltersProvider filtersProvider,
      [NotNull] ISolutionCoverageWorkspaceController solutionCoverageWorkspaceController,
      [NotNull] ISolutionCoverageThreading solutionCoverageThreading,
      [NotNull] IUnitTestSessionNotificationSinksRegistry notificationSinksRegistry,
      [NotNull] IUnitTestSessionSnapshotGroupsInfoProvider snapshotGroupsInfoProvider,
      [NotNull] ILocalWorkspaceFactory localWorkspaceFactory,
      [NotNull] IEvaluationTrackerFacade evaluationTrackerFacade,
      [NotNull] IConfigurationFactory configurationFactory,
      [NotNull] IConfiguratorFacade configuratorFacade,
      [NotNull] IProfilerLauncher profilerLauncher,
      [CanBeNull] IPreloadedCoverageTaskRunnersPool preloadedCoverageTaskRunnersPool,
      [NotNull] IContextBoundSettingsStore solutionBoundSettinsStore,
      [NotNull] ICommandLineParametersProvider commandLineParametersProvider,
      [NotNull] ICoverageSnapshotManager coverageSnapshotManager,
      [NotNull] IThreading threading,
      [NotNull] Common.UnitTesting.ControlKindProviders.ControlKindProviders.IControlKindProvider controlKindProvider)
      : base(
        hostId,
        logger,
        launch, profilerPacketHandler, filtersProvider, solutionCoverageWorkspaceController,
        solutionCoverageThreading,
        notificationSinksRegistry,
        snapshotGroupsInfoProvider,
        localWorkspaceFactory,
        evaluationTrackerFacade,
        configurationFactory,
        configuratorFacade,
        profilerLauncher, preloadedCoverageTaskRunnersPool,
        controlKindProvider,
        solutionBoundSettinsStore,
        commandLineParametersProvider,
        coverageSnapshotManager,
        threading)
    {
      // The same store also goes to the base; this copy is what CustomizeConfiguration reads the
      // continuous-testing setting from.
      mySolutionBoundSettinsStore = solutionBoundSettinsStore;
    }

    /// <summary>
    /// Returns an already faulted task instead of throwing, so a caller that awaits the result sees
    /// NotSupportedException through the task rather than at the call site.
    /// </summary>
    protected override Task<IMeasureProfilingInstance>
      StartMetroTestsProfiling(IUnitTestRun run, string packageFullName)
    {
      // SetException on a fresh TaskCompletionSource leaves its Task in the Faulted state before
      // it is returned.
      var tcs = new TaskCompletionSource<IMeasureProfilingInstance>();
      tcs.SetException(new System.NotSupportedException("Windows Store tests are not supported by Continuous Testing"));
      return tcs.Task;
    }

    /// <summary>
    /// Adjusts the executor configuration for continuous runs on top of what the base controller
    /// sets.
    /// </summary>
    public override void CustomizeConfiguration(IUnitTestRun run, TaskExecutorConfiguration configuration)
    {
      // The base runs first so that the shadow-copy assignments below override whatever it chose.
      base.CustomizeConfiguration(run, configuration);

      // Shadow copying is forced on for every continuous run, whatever the settings say; only its
      // mode varies below.
      configuration.ShadowCopy = true;

      // The setting selects between copying every file and copying the default set plus symbols.
      if (mySolutionBoundSettinsStore.GetValue((ContinuousTestingSettings settings) => settings.ShadowCopyAllFiles))
      {
        configuration.ShadowCopyAllFiles = true;
        // When all files are copied, symbols are not copied as a separate step.
        configuration.ShadowCopySymbols = false;
      }
      else
      {
        configuration.ShadowCopyAllFiles = false;
        // Symbols are shadow-copied only when a symbols cache folder is configured: null or ""
        // gives false, any non-empty path gives true.
        configuration.ShadowCopySymbols = !string.IsNullOrEmpty(configuration.SymbolsCacheFolder);
      }
    }
  }

  /// <summary>
  /// Host provider registered for continuous testing; it builds a fresh controller per launch from
  /// solution components and the dependencies it holds.
  /// </summary>
  [UnitTestHostProvider]
  public class ContinuousTestingCoverageHostProvider : IHostProvider
  {
    /// <summary>
    /// Used as ID and passed to each controller as its host id.
    /// </summary>
    public const string ProviderId = "ContinuousTestingHostProviderId";

    private readonly ILocalWorkspaceFactory myLocalWorkspaceFactory;
    private readonly IConfigurationFactory myConfigurationFactory;
    private readonly IConfiguratorFacade myConfiguratorFacade;
    private readonly IEvaluationTrackerFacade myEvaluationTrackerFacade;
    private readonly IProfilerLauncher myProfilerLauncher;
    private readonly ISettingsStore mySettingsStore;
    private readonly ICommandLineParametersProvider myCommandLineParametersProvider;
    private readonly ICoverageSnapshotManager myCoverageSnapshotManager;
    private readonly IThreading myThreading;

    public ContinuousTestingCoverageHostProvider(ILocalWorkspaceFactory localWorkspaceFactory,
      IConfigurationFactory configurationFactory,
      IConfiguratorFacade configuratorFacade,
      IEvaluationTrackerFacade evaluationTrackerFacade,
      IProfilerLauncher profilerLauncher,
      ISettingsStore settingsStore,
      ICommandLineParametersProvider commandLineParametersProvider,
      ICoverageSnapshotManager coverageSnapshotManager,
      IThreading threading)
    {
      myLocalWorkspaceFactory = localWorkspaceFactory;
      myConfigurationFactory = configurationFactory;
      myConfiguratorFacade = configuratorFacade;
      myEvaluationTrackerFacade = evaluationTrackerFacade;
      myProfilerLauncher = profilerLauncher;
      mySettingsStore = settingsStore;
      myCommandLineParametersProvider = commandLineParametersProvider;
      myCoverageSnapshotManager = coverageSnapshotManager;
      myThreading = threading;
    }

    public string ID => ProviderId;

    /// <summary>
    /// Always AVAILABLE here; subclasses may override it to switch the provider off, which also
    /// gates the per-element check.
    /// </summary>
    public virtual HostProviderAvailability GetAvailability()
    {
      return HostProviderAvailability.AVAILABLE;
    }

    /// <summary>
    /// If the general availability is anything but AVAILABLE, that value is returned without asking
    /// the element. A null element yields AVAILABLE. Otherwise the element's own test provider
    /// decides whether this host supports its project and target framework, and a refusal gives
    /// NOT_ACTIVE.
    /// </summary>
    public HostProviderAvailability GetAvailability(IUnitTestElement element)
    {
      var result = GetAvailability();

      if (result != HostProviderAvailability.AVAILABLE)
        return result;

      if (element != null && !element.Id.Provider.IsSupported(this, element.Id.Project, element.Id.TargetFrameworkId))
        return HostProviderAvailability.NOT_ACTIVE;

      return HostProviderAvailability.AVAILABLE;
    }

    public bool SuppressBuild()
    {
      return false;
    }

    /// <summary>
    /// Resolves per-solution components each time, so a launch in another solution gets that
    /// solution's instances.
    /// </summary>
    public virtual ITaskRunnerHostController CreateHostController(IUnitTestLaunch launch)
    {
      var solution = launch.Solution;

      var profilerPacketHandler = solution.GetComponent<ProfilerPacketHandler>();
      var solutionCoverageWorkspaceController = solution.GetComponent<ISolutionCoverageWorkspaceController>();
      var solutionCoverageThreading = solution.GetComponent<ISolutionCoverageThreading>();
      var notificationSinksRegistry = solution.GetComponent<IUnitTestSessionNotificationSinksRegistry>();
      var snapshotGroupsInfoProvider = solution.GetComponent<IUnitTestSessionSnapshotGroupsInfoProvider>();
      var preloadedCoverageTaskRunnersPool = solution.GetComponent<IPreloadedCoverageTaskRunnersPool>();
      // A transient settings binding to the launch's solution context; the controller later reads
      // ShadowCopyAllFiles from it.
      var solutionBoundSettinsStore = mySettingsStore.BindToContextTransient(ContextRange.Smart(solution.ToDataContext()));

      // The continuous-testing filter provider, whose include filters come from the solution's
      // assembly names, stands in for the general solution filter provider.
      var continuousTestingFiltersProvider = solution.GetComponent<IContinuousTestingFiltersProvider>();

      var controlKindProvider = solution.GetComponent<Common.UnitTesting.ControlKindProviders.ControlKindProviders.IControlKindProvider>();

      // Arguments follow this subclass's constructor order, with the settings store before
      // controlKindProvider; it reorders them for the base.
      return new ContinuousTestingCoverageTaskRunnerHostController(ID,
        Logger.GetLogger("ContinuousTestingCoverageTaskRunnerHostController"),
        launch, profilerPacketHandler, continuousTestingFiltersProvider,
        solutionCoverageWorkspaceController,
        solutionCoverageThreading,
        notificationSinksRegistry,
        snapshotGroupsInfoProvider,
        myLocalWorkspaceFactory,
        myEvaluationTrackerFacade,
        myConfigurationFactory,
        myConfiguratorFacade,
        myProfilerLauncher, preloadedCoverageTaskRunnersPool,
        solutionBoundSettinsStore,
        myCommandLineParametersProvider,
        myCoverageSnapshotManager,
        myThreading,
        controlKindProvider);
    }
  }
}
