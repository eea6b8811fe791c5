/*
 * MSTest test methods that compare the results of Calculator.Add and Calculator.Divide, each on a
 * new Calculator, with fixed expected values.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Sample.MsTests
{
  [TestClass]
  public class CalculatorMsTests
  {
    [TestMethod]
    public void AddsNegatives() => Assert.AreEqual(-5, new Calculator().Add(-2, -3));

    [TestMethod]
    public void DividesSixByThree() => Assert.AreEqual(2, new Calculator().Divide(6, 3));
  }
}
