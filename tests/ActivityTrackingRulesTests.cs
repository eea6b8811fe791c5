/*
 * Checks how two quantizers sort a counter value into an interval and how a presenter turns that
 * interval into text, through the Present helper. The expected strings pin down the interval
 * bounds, the capping above a maximum, and one unit conversion.
 */
using JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface;
using JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface.ParameterValuesPresenters;
using JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface.ParameterValuesQuantizers;
using Xunit;

namespace Tests
{
  public class ActivityTrackingRulesTests
  {
    /// <summary>
    /// Asks the quantizer for the interval that holds the value, then renders it with the given
    /// presenter, or with ValuesWithoutUnits when none is passed.
    /// </summary>
    private static string Present(ICountableParameterValuesQuantizer quantizer, ulong value, ICountableParameterValuesPresenter presenter = null) =>
      (presenter ?? SharedParameterValuesPresenters.ValuesWithoutUnits).GetIntervalPresentation(quantizer.GetInterval(value));

    [Fact]
    public void LinearQuantizerStepsAndCapsAtItsMaximum()
    {
      // With a step of 10 and a maximum of 25, the last interval is cut short to 20..25.
      var quantizer = new LinearParameterValuesQuantizer(10, 25);
      Assert.Equal("0..10", Present(quantizer, 9));
      Assert.Equal("10..20", Present(quantizer, 10));
      Assert.Equal("20..25", Present(quantizer, 24));
      // A value equal to the maximum already falls above it, so 25 is shown as "> 25".
      Assert.Equal("> 25", Present(quantizer, 25));
    }

    [Fact]
    public void QuasiExponentialQuantizerWidensItsIntervalsByTheGrowthRate()
    {
      // With 100 and 3, the expected intervals run 0..100, 100..200, 200..300 and then widen to
      // 300..600.
      var quantizer = new QuasiExponentialParameterValuesQuantizer(100, 3);
      Assert.Equal("0..100", Present(quantizer, 99));
      Assert.Equal("100..200", Present(quantizer, 100));
      Assert.Equal("200..300", Present(quantizer, 299));
      Assert.Equal("300..600", Present(quantizer, 300));
      // 599 falls in 300..600, and this presenter shows the same bounds as seconds with a unit.
      Assert.Equal("0.3..0.6 sec", Present(quantizer, 599, SharedParameterValuesPresenters.MillisecondsToSeconds));
    }
  }
}
