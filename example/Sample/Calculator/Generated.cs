namespace Sample
{
  [System.CodeDom.Compiler.GeneratedCode("sample", "1.0")]
  public class GeneratedHelper
  {
    public string Describe() => "generated";
  }
}
