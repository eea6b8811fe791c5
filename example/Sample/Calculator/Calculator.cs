/*
 * Integer addition, and division that rejects a zero divisor with DivideByZeroException.
 */
namespace Sample
{
  public class Calculator
  {
    public int Add(int a, int b) => a + b;

    public int Divide(int a, int b)
    {
      if (b == 0) throw new System.DivideByZeroException();
      return a / b;
    }
  }
}
