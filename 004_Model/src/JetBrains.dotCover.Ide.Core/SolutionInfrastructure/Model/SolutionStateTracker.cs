/*
 * A shell component that passes the solution host's container-created, opened and closing events
 * on as three signals of its own. Each signal forwards the solution unchanged. The current
 * solution is read from the host at every access rather than stored. The signals and their
 * subscriptions live as long as the given lifetime.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.ProjectModel;

namespace JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model
{
  [ShellComponent]
  public class SolutionStateTracker : ISolutionStateTracker
  {
    private readonly SolutionHost mySolutionHost;

    public SolutionStateTracker([NotNull] Lifetime lifetime, [NotNull] SolutionHost solutionHost)
    {
      // Both arguments are checked, lifetime first, so passing null for both reports lifetime.
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      mySolutionHost = solutionHost ?? throw new ArgumentNullException("solutionHost");

      AfterSolutionContainerCreated = new Signal<ISolution>(lifetime, "SolutionStateTracker.AfterSolutionContainerCreated");
      AfterSolutionOpened = new Signal<ISolution>(lifetime, "SolutionStateTracker.AfterSolutionOpened");
      BeforeSolutionClosed = new Signal<ISolution>(lifetime, "SolutionStateTracker.BeforeSolutionClosed");

      solutionHost.ContainerCreated.Advise(lifetime, AfterSolutionContainerCreated.Fire);
      solutionHost.Opened.Advise(lifetime, AfterSolutionOpened.Fire);
      solutionHost.Closing.Advise(lifetime, BeforeSolutionClosed.Fire);
    }

    public ISolution Solution
    {
      get { return mySolutionHost.CurrentSolution; }
    }

    public ISignal<ISolution> AfterSolutionContainerCreated { get; }
    public ISignal<ISolution> AfterSolutionOpened { get; }
    public ISignal<ISolution> BeforeSolutionClosed { get; }
  }
}
