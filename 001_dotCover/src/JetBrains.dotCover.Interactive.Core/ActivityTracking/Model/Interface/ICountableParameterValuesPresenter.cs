/*
 * Turns a quantized interval into the text sent as a parameter value.
 */
namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface
{
  public interface ICountableParameterValuesPresenter
  {
    string GetIntervalPresentation(CountableParameterValueInterval valueInterval);
  }
}
