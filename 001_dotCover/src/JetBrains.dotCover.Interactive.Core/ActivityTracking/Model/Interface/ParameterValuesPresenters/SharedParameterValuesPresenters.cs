/*
 * Shared presenters: plain numbers, and milliseconds shown as seconds by multiplying by 0.001, so
 * 1000..2000 becomes "1..2 sec".
 */
namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface.ParameterValuesPresenters
{
  public static class SharedParameterValuesPresenters
  {
    public static readonly ICountableParameterValuesPresenter ValuesWithoutUnits = new SimpleParameterValuesPresenter();
    public static readonly ICountableParameterValuesPresenter MillisecondsToSeconds = new SimpleParameterValuesPresenter("sec", 0.001);
  }
}
