/*
 * Exposes a signal fired with event args when continuous testing is triggered.
 */
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  public interface IContinuousTestingTrigger
  {
    ISignal<ContinuousTestingTriggerEventArgs> Fired { get; }
  }
}
