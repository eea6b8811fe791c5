namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface.ParameterValuesPresenters
{
  public static class SharedParameterValuesPresenters
  {
    public static readonly IReadOnlyCollectionParameterValuesPresenter ValuesWithoutUnits = new SimpleParameterValuesPresenter();
    public static readonly IReadOnlyCollectionParameterValuesPresenter MillisecondsToSeconds = new SimpleParameterValuesPresenter("sec", 0.001);
  }
}
