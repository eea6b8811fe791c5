/*
 * Single-method facade that fires a signal recording that a tracked entity was used.
 */
namespace JetBrains.dotCover.Ide.Core.EvaluationTracker.Model.Interface
{
  public interface IEvaluationTrackerFacade
  {
    void FireEntityUsedSignal();
  }
}
