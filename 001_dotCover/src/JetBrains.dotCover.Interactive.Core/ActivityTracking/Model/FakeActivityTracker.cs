/*
 * Implements IActivityTracker with methods that do nothing, so callers can report activity
 * unconditionally. ActivityTrackingManager declares IHideImplementation of this class.
 */
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface;

namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model
{
  [ShellComponent]
  public class FakeActivityTracker : IActivityTracker
  {
    public void TrackAction(string actionName, string details)
    {
    }

    public void TrackStringParameterValue(string parameterName, string value)
    {
    }

    public void TrackCountableParameterValue(
      string parameterName, ulong value, ICountableParameterValuesQuantizer quantizer, ICountableParameterValuesPresenter presenter)
    {
    }

    /// <summary>
    /// Starts no stopwatch and registers nothing on the lifetime, so ending that lifetime reports
    /// no duration.
    /// </summary>
    public void TrackLifetimeDuration(
      Lifetime lifetime, string parameterName, ICountableParameterValuesQuantizer millisecondsQuantizer, ICountableParameterValuesPresenter millisecondsPresenter)
    {
    }

    public void AbortLifetimeDurationTracking(Lifetime lifetime)
    {
    }
  }
}
