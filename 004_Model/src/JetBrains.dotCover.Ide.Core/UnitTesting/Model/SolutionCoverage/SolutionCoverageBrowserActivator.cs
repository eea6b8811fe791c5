/*
 * Raises ActivationRequested whenever a coverage launch stops. Each new session is watched for a
 * launch, and launches whose host provider is not the coverage provider are ignored. For the rest,
 * every stage status that carries the Stopped flag fires the signal.
 */
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageBrowserActivator : ISolutionCoverageBrowserActivator
  {
    public SolutionCoverageBrowserActivator(Lifetime lifetime, IUnitTestSessionRepository unitTestSessionRepository)
    {
      ActivationRequested = new SimpleSignal(lifetime, "SolutionCoverageBrowserActivator.ActivationRequested");
      unitTestSessionRepository.SessionCreated.Advise(lifetime, session =>
      {
        // Each subscription is bound to the narrower lifetime of the component, session or launch,
        // so its handler ends when that scope ends.
        session.Launch.WhenNotNull(session.Lifetime, (launchLifetime, launch) =>
        {
          if (launch.HostProvider.ID != CoverageHostProviderConstants.ProviderId)
            return;

          launch.StageStatus.ForEachValue(launchLifetime, (lt, status) =>
          {
            if (status.Has(UnitTestLaunchStageStatus.Stopped))
              ActivationRequested.Fire();
          });
        });
      });
    }

    public ISimpleSignal ActivationRequested { get; }
  }
}
