/*
 * Counts nested Suspend calls under a lock. For example, two Suspends and one Resume leave the
 * count at 1, so IsSuspended is still true.
 */
using System;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.ProjectModel;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Triggers
{
  [SolutionComponent]
  internal class ContinuousTestingTriggerSuspender : IContinuousTestingTriggerSuspender
  {
    private readonly object mySuspendCounterAccess = new object();
    private int mySuspendCounter;

    public void Suspend()
    {
      lock (mySuspendCounterAccess)
      {
        mySuspendCounter++;
      }
    }

    public void Resume()
    {
      lock (mySuspendCounterAccess)
      {
        // Calling Resume more often than Suspend throws instead of letting the counter go
        // negative.
        if (mySuspendCounter == 0)
        {
          throw new ApplicationException("Trigger is not suspended");
        }
        
        mySuspendCounter--;
      }
    }

    public bool IsSuspended()
    {
      lock (mySuspendCounterAccess)
      {
        return mySuspendCounter > 0;
      }
    }
  }
}
