/*
 * Lets callers suspend and resume the continuous testing trigger and ask whether it is suspended.
 */
namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  public interface IContinuousTestingTriggerSuspender
  {
    void Suspend();
    void Resume();
    bool IsSuspended();
  }
}
