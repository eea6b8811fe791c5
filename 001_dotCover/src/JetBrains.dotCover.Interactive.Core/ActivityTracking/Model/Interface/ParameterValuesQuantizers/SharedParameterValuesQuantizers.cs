namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Interface.ParameterValuesQuantizers
{
  public static class SharedParameterValuesQuantizers
  {
    public static readonly IReadOnlyCollectionParameterValuesQuantizer ExponentialWithInitialStepOne = new QuasiExponentialParameterValuesQuantizer(1);
    public static readonly IReadOnlyCollectionParameterValuesQuantizer ExponentialWithInitialStepHundred = new QuasiExponentialParameterValuesQuantizer(100);
    public static readonly IReadOnlyCollectionParameterValuesQuantizer LinearWithStepTen = new LinearParameterValuesQuantizer(10);
  }
}
