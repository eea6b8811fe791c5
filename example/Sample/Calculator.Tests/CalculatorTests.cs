using Xunit;

namespace Sample.Tests
{
  public class CalculatorTests
  {
    [Fact]
    public void AddsTwoNumbers() => Assert.Equal(5, new Calculator().Add(2, 3));
  }
}
