/*
 * Range of a countable value from Min to Max. A Max of ulong.MaxValue marks it as open-ended, and
 * it is presented as "> Min".
 */
namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface
{
  public class CountableParameterValueInterval
  {
    public ulong Min { get; private set; }
    public ulong Max { get; private set; }

    public CountableParameterValueInterval(ulong min, ulong max = ulong.MaxValue)
    {
      Min = min;
      Max = max;
    }
  }
}
