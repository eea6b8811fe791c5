/*
 * Event data for a continuous-testing trigger that carries a single flag: whether a build is
 * needed.
 */
using System;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  public class ContinuousTestingTriggerEventArgs : EventArgs
  {
    public bool BuildNeeded { get; }
    public ContinuousTestingTriggerEventArgs(bool buildNeeded) => BuildNeeded = buildNeeded;
  }
}
