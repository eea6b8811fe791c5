/*
 * Maps a raw countable value to the interval that contains it.
 */
namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface
{
  public interface ICountableParameterValuesQuantizer
  {
    CountableParameterValueInterval GetInterval(ulong value);
  }
}
