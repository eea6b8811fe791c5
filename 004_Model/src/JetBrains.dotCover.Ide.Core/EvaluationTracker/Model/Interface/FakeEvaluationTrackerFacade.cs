/*
 * A shell-wide implementation of the evaluation tracker facade whose signal method does nothing.
 */
using JetBrains.Application;

namespace JetBrains.dotCover.Ide.Core.EvaluationTracker.Model.Interface
{
  [ShellComponent]
  public class FakeEvaluationTrackerFacade : IEvaluationTrackerFacade
  {
    public void FireEntityUsedSignal()
    {
    }
  }
}
