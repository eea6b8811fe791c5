namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface
{
  public interface IReadOnlyCollectionParameterValuesQuantizer
  {
    CountableParameterValueInterval GetInterval(ulong value);
  }
}
