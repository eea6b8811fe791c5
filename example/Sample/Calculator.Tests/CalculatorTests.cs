/*
 * xUnit facts, each comparing a new Calculator's Add result with a fixed expected value.
 */
using Xunit;

namespace Sample.Tests
{
  public class CalculatorTests
  {
    [Fact]
    public void AddsTwoNumbers() => Assert.Equal(5, new Calculator().Add(2, 3));

    [Fact]
    public void SubtractsWrongly() => Assert.Equal(1, new Calculator().Add(2, 2));
  }
}
