/*
 * Buckets values into intervals whose width is multiplied by the growth rate every few steps,
 * giving roughly logarithmic buckets.
 */
namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface.ParameterValuesQuantizers
{
  public class QuasiExponentialParameterValuesQuantizer : ICountableParameterValuesQuantizer
  {
    private readonly ulong myInitialIntervalsWidth;
    private readonly uint myGrowthRate;

    public QuasiExponentialParameterValuesQuantizer(ulong initialIntervalsWidth, uint growthRate = 10)
    {
      myInitialIntervalsWidth = initialIntervalsWidth;
      myGrowthRate = growthRate;
    }

    public CountableParameterValueInterval GetInterval(ulong value)
    {
      // Every value below the initial width shares one interval that starts at 0.
      if (value < myInitialIntervalsWidth) return new CountableParameterValueInterval(min: 0, max: myInitialIntervalsWidth);
      
      var intervalWidth = myInitialIntervalsWidth;
      var intervalMax = 2 * intervalWidth;
      uint intervalStepCounter = 1;
      // Walks one interval at a time. With width 1 and rate 10, the intervals run 1..2 to 9..10,
      // then 10..20 to 90..100, then 100..200, so 57 gives 50..60.
      while (value >= intervalMax)
      {
        intervalStepCounter++;
        if (intervalStepCounter >= myGrowthRate)
        {
          intervalStepCounter = 1;
          intervalWidth *= myGrowthRate;
        }
        intervalMax += intervalWidth;
      }
      return new CountableParameterValueInterval(intervalMax - intervalWidth, intervalMax);
    }
  }
}
