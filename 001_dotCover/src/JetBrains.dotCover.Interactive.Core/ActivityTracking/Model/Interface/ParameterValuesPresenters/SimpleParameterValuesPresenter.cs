/*
 * Formats an interval by multiplying its bounds by a factor and appending an optional unit name,
 * using the invariant culture.
 */
using System;
using System.Globalization;

namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface.ParameterValuesPresenters
{
  public class SimpleParameterValuesPresenter : ICountableParameterValuesPresenter
  {
    private readonly string myParameterUnitsName;
    private readonly double myValuesMultipier;

    public SimpleParameterValuesPresenter(string parameterUnitsName = null, double valuesMultipier = 1)
    {
      myParameterUnitsName = parameterUnitsName;
      myValuesMultipier = valuesMultipier;
    }

    public string GetIntervalPresentation(CountableParameterValueInterval valueInterval)
    {
      // Open-ended intervals, whose Max is ulong.MaxValue, print "> Min". All others print
      // "Min..Max". In both cases the bounds are scaled and followed by the unit.
      var result = valueInterval.Max == ulong.MaxValue ? 
        string.Format(CultureInfo.InvariantCulture, "> {0} {1}", valueInterval.Min * myValuesMultipier, myParameterUnitsName) : 
        string.Format(CultureInfo.InvariantCulture, "{0}..{1} {2}", valueInterval.Min * myValuesMultipier, valueInterval.Max * myValuesMultipier, myParameterUnitsName);
      // Drops the trailing space left when no unit name is given.
      return result.TrimEnd();
    }
  }
}
