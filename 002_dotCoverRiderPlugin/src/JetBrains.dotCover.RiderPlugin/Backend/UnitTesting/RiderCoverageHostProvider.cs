/*
 * Decides whether unit tests can be run under coverage in Rider by adding two checks on top of the
 * shared coverage host provider. The general check refuses on anything but Windows and otherwise
 * keeps the base answer. The per-element check keeps the base answer unless that answer is
 * DefaultNotAvailable, in which case the injected Rider checker decides.
 */
using JetBrains.Annotations;
using JetBrains.Application.Environment.NativeFacades.Interface;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.dotCover.Core.Infrastructure.Model.Interface;
using JetBrains.dotCover.Core.ProfilerLauncher.Model.Interface;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.DataAccess.SnapshotCore.Dal.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.HostProvider;
using JetBrains.dotCover.Ide.Core.EvaluationTracker.Model.Interface;
using JetBrains.ReSharper.Host.Features.Services;
using JetBrains.ReSharper.Host.Features.UnitTesting;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.UnitTesting
{
  [UnitTestHostProvider]
  [UnitTestHostProviderDescriptor]
  internal class RiderCoverageHostProvider : CoverageHostProvider
  {
    /// <summary>
    /// Consulted only as a fallback for single test elements, after the base provider has given no
    /// explicit answer.
    /// </summary>
    [NotNull] private readonly IRiderUnitTestCoverageAvailabilityChecker myAvailabilityChecker;

    public RiderCoverageHostProvider([NotNull] ILocalWorkspaceFactory localWorkspaceFactory,
      [NotNull] IConfigurationFactory configurationFactory,
      [NotNull] IConfiguratorFacade configuratorFacade,
      [NotNull] IEvaluationTrackerFacade evaluationTrackerFacade,
      [NotNull] IProfilerLauncher profilerLauncher, [NotNull] ISettingsStore settingsStore,
      [NotNull] ICommandLineParametersProvider commandLineParametersProvider,
      [NotNull] ICoverageSnapshotManager coverageSnapshotManager,
      [NotNull] IThreading threading, [NotNull] IRiderUnitTestCoverageAvailabilityChecker availabilityChecker) : 
      base(localWorkspaceFactory, configurationFactory, configuratorFacade, evaluationTrackerFacade, profilerLauncher, settingsStore, commandLineParametersProvider, coverageSnapshotManager, threading)
    {
      myAvailabilityChecker = availabilityChecker;
    }

    public override HostProviderAvailability GetAvailability()
    {
      // Checked before the base class, so on other platforms none of the base class's own checks
      // run.
      if (!PlatformUtil.IsRunningUnderWindows)
        return HostProviderAvailability.NotAvailable;

      return base.GetAvailability();
    }

    public override HostProviderAvailability GetAvailability(IUnitTestElement element)
    {
      var availability = base.GetAvailability(element);

      // DefaultNotAvailable is the only answer the checker may replace; any other base answer,
      // including an explicit refusal, is returned as it is.
      if (availability == HostProviderAvailability.DefaultNotAvailable)
        return myAvailabilityChecker.GetAvailability(element);

      return availability;
    }
  }
}
