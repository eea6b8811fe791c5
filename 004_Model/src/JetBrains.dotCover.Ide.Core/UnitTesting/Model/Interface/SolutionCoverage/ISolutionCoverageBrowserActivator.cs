/*
 * Exposes a parameterless signal requesting activation of the solution coverage browser.
 */
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ISolutionCoverageBrowserActivator
  {
    ISimpleSignal ActivationRequested { get; }
  }
}
