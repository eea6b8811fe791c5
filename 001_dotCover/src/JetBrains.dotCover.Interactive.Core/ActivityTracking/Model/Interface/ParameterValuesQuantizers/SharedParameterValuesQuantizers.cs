/*
 * Shared quantizers: quasi-exponential with initial width 1 or 100 and growth rate 10, where 1234
 * with width 100 falls in 1000..2000, plus uncapped linear steps of 10.
 */
namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface.ParameterValuesQuantizers
{
  public static class SharedParameterValuesQuantizers
  {
    public static readonly ICountableParameterValuesQuantizer ExponentialWithInitialStepOne = new QuasiExponentialParameterValuesQuantizer(1);
    public static readonly ICountableParameterValuesQuantizer ExponentialWithInitialStepHundred = new QuasiExponentialParameterValuesQuantizer(100);
    public static readonly ICountableParameterValuesQuantizer LinearWithStepTen = new LinearParameterValuesQuantizer(10);
  }
}
