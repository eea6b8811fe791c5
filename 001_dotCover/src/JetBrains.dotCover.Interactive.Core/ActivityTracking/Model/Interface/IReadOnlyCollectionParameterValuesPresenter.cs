namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface
{
  public interface IReadOnlyCollectionParameterValuesPresenter
  {
    string GetIntervalPresentation(CountableParameterValueInterval valueInterval);
  }
}
