/*
 * The default "Cover" host provider for ordinary coverage runs, which also acts as its own
 * descriptor (icon, texts, priority). Availability follows the same rule as the continuous-testing
 * provider: the general value first, then the element's test provider. CreateHostController
 * resolves the launch solution's components, takes filters from ISolutionFiltersProvider, binds
 * settings to the solution, and builds a plain CoverageTaskRunnerHostController. The constructor
 * rejects null dependencies up front.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.UI.Icons;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.dotCover.Core.Filtering.Model;
using JetBrains.dotCover.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Core.Infrastructure.Model.Interface;
using JetBrains.dotCover.Core.ProfilerLauncher.Model.Interface;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.DataAccess.SnapshotCore.Dal.Interface;
using JetBrains.dotCover.Ide.Core.EvaluationTracker.Model.Interface;
using JetBrains.dotCover.Ide.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Ide.Core.Resources;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.Util.Logging;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.HostProvider
{
  /// <summary>
  /// Registered both as a host provider and as a descriptor; Provider returns this same instance,
  /// so the two roles share one state.
  /// </summary>
  [UnitTestHostProviderAttribute, UnitTestHostProviderDescriptorAttribute]
  public class CoverageHostProvider : IHostProvider, IHostProviderDescriptor
  {
    [NotNull] private readonly ILocalWorkspaceFactory myLocalWorkspaceFactory;
    [NotNull] private readonly IConfigurationFactory myConfigurationFactory;
    [NotNull] private readonly IConfiguratorFacade myConfiguratorFacade;
    [NotNull] private readonly IEvaluationTrackerFacade myEvaluationTrackerFacade;
    [NotNull] private readonly IProfilerLauncher myProfilerLauncher;
    [NotNull] private readonly ISettingsStore mySettingsStore;
    [NotNull] private readonly ICommandLineParametersProvider myCommandLineParametersProvider;
    [NotNull] private readonly ICoverageSnapshotManager myCoverageSnapshotManager;
    [NotNull] private readonly IThreading myThreading;

    /// <summary>
    /// Each dependency is null-checked here, so a missing one fails at construction with its
    /// parameter name rather than later inside CreateHostController.
    /// </summary>
    public CoverageHostProvider([NotNull] ILocalWorkspaceFactory localWorkspaceFactory,
      [NotNull] IConfigurationFactory configurationFactory,
      [NotNull] IConfiguratorFacade configuratorFacade,
      [NotNull] IEvaluationTrackerFacade evaluationTrackerFacade,
      [NotNull] IProfilerLauncher profilerLauncher,
      [NotNull] ISettingsStore settingsStore,
      [NotNull] ICommandLineParametersProvider commandLineParametersProvider,
      [NotNull] ICoverageSnapshotManager coverageSnapshotManager,
      [NotNull] IThreading threading)
    {
      myLocalWorkspaceFactory = localWorkspaceFactory ?? throw new ArgumentNullException(nameof(localWorkspaceFactory));
      myConfigurationFactory = configurationFactory ?? throw new ArgumentNullException(nameof(configurationFactory));
      myConfiguratorFacade = configuratorFacade ?? throw new ArgumentNullException(nameof(configuratorFacade));
      myEvaluationTrackerFacade = evaluationTrackerFacade ?? throw new ArgumentNullException(nameof(evaluationTrackerFacade));
      myProfilerLauncher = profilerLauncher ?? throw new ArgumentNullException(nameof(profilerLauncher));
      mySettingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
      myCommandLineParametersProvider = commandLineParametersProvider ?? throw new ArgumentNullException(nameof(commandLineParametersProvider));
      myCoverageSnapshotManager = coverageSnapshotManager ?? throw new ArgumentNullException(nameof(coverageSnapshotManager));
      myThreading = threading ?? throw new ArgumentNullException(nameof(threading));
    }

    public virtual HostProviderAvailability GetAvailability()
    {
      return HostProviderAvailability.AVAILABLE;
    }

    /// <summary>
    /// Null element gives AVAILABLE; otherwise the element's provider must support this host for
    /// the element's project and target framework, or NOT_ACTIVE is returned. Unlike the
    /// continuous-testing provider, this overload is virtual.
    /// </summary>
    public virtual HostProviderAvailability GetAvailability(IUnitTestElement element)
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
    /// Builds a new controller for each launch, taking solution components from launch.Solution.
    /// </summary>
    public virtual ITaskRunnerHostController CreateHostController(IUnitTestLaunch launch)
    {
      var solution = launch.Solution;

      var profilerPacketHandler = solution.GetComponent<Common.UnitTesting.HostController.ProfilerPacketHandler>();
      var solutionCoverageWorkspaceController = solution.GetComponent<ISolutionCoverageWorkspaceController>();
      var solutionCoverageThreading = solution.GetComponent<ISolutionCoverageThreading>();
      var notificationSinksRegistry = solution.GetComponent<IUnitTestSessionNotificationSinksRegistry>();
      var snapshotGroupsInfoProvider = solution.GetComponent<IUnitTestSessionSnapshotGroupsInfoProvider>();
      var preloadedCoverageTaskRunnersPool = solution.GetComponent<IPreloadedCoverageTaskRunnersPool>();
      // Transient settings binding to the solution's data context, handed to the controller.
      var solutionBoundSettinsStore = mySettingsStore.BindToContextTransient(ContextRange.Smart(solution.ToDataContext()));

      // Solution-wide coverage filters, unlike the continuous-testing provider's
      // assembly-name-based set.
      var solutionFiltersProvider = solution.GetComponent<ISolutionFiltersProvider>();

      var controlKindProvider = solution.GetComponent<Common.UnitTesting.ControlKindProviders.ControlKindProviders.IControlKindProvider>();

      // Argument order matches the base controller constructor, with controlKindProvider before
      // the settings store.
      return new CoverageTaskRunnerHostController(ID,
        Logger.GetLogger("CoverageHostController"),
        launch, profilerPacketHandler, solutionFiltersProvider,
        solutionCoverageWorkspaceController,
        solutionCoverageThreading,
        notificationSinksRegistry,
        snapshotGroupsInfoProvider,
        myLocalWorkspaceFactory,
        myEvaluationTrackerFacade,
        myConfigurationFactory,
        myConfiguratorFacade,
        myProfilerLauncher, preloadedCoverageTaskRunnersPool,
        controlKindProvider,
        solutionBoundSettinsStore,
        myCommandLineParametersProvider,
        myCoverageSnapshotManager,
        myThreading);
    }

    public string ID
    {
      // Comes from a shared constants class rather than a local constant.
      get { return CoverageHostProviderConstants.ProviderId; }
    }

    public IHostProvider Provider
    {
      get { return this; }
    }

    public int Priority
    {
      get { return -1; }
    }

    public IconId Icon
    {
      get { return UnitTestingCoverageThemedIcons.Cover.Id; }
    }

    public string Format
    {
      // Composite format with one placeholder, filled by the caller; formatting it with "Tests"
      // gives "Cover Tests".
      get { return "Cover {0}"; }
    }

    public string ShortText
    {
      get { return "Cover"; }
    }
  }
}
