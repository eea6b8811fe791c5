using JetBrains.DataFlow;

namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface
{
  public interface IActivityTracker
  {
    void TrackAction(string actionName, string details);
    void TrackStringParameterValue(string parameterName, string value);
    void TrackCountableParameterValue(
      string parameterName, ulong value, IReadOnlyCollectionParameterValuesQuantizer quantizer, IReadOnlyCollectionParameterValuesPresenter presenter);
    void TrackLifetimeDuration(
      Lifetime lifetime, string parameterName, IReadOnlyCollectionParameterValuesQuantizer millisecondsQuantizer, IReadOnlyCollectionParameterValuesPresenter millisecondsPresenter);
    void AbortLifetimeDurationTracking(Lifetime lifetime);
  }
}
