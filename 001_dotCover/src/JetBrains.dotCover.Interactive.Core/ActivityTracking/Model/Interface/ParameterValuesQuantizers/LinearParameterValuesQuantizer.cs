/*
 * Buckets values into fixed-width steps. Every value at or above an optional cap folds into one
 * open-ended interval.
 */
using System;

namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface.ParameterValuesQuantizers
{
  public class LinearParameterValuesQuantizer : ICountableParameterValuesQuantizer
  {
    private readonly ulong myStep;
    private readonly ulong myMaxValue;

    public LinearParameterValuesQuantizer(ulong step, ulong maxValue = ulong.MaxValue)
    {
      myStep = step;
      myMaxValue = maxValue;
    }

    public CountableParameterValueInterval GetInterval(ulong value)
    {
      if (value >= myMaxValue)
      {
        return new CountableParameterValueInterval(min: myMaxValue);
      }
      // Integer division rounds down to a step boundary: with step 10, the value 37 gives 30..40.
      var min = value / myStep * myStep;
      return new CountableParameterValueInterval(min, Math.Min(min + myStep, myMaxValue));
    }
  }
}
