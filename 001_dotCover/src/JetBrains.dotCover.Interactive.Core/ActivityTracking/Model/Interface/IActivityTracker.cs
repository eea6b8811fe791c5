/*
 * Contract for reporting actions, string parameter values, countable values bucketed by a
 * quantizer and formatted by a presenter, and lifetime durations in milliseconds, which can be
 * abandoned via AbortLifetimeDurationTracking.
 */
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface
{
  public interface IActivityTracker
  {
    void TrackAction(string actionName, string details);
    void TrackStringParameterValue(string parameterName, string value);
    void TrackCountableParameterValue(
      string parameterName, ulong value, ICountableParameterValuesQuantizer quantizer, ICountableParameterValuesPresenter presenter);
    void TrackLifetimeDuration(
      Lifetime lifetime, string parameterName, ICountableParameterValuesQuantizer millisecondsQuantizer, ICountableParameterValuesPresenter millisecondsPresenter);
    void AbortLifetimeDurationTracking(Lifetime lifetime);
  }
}
