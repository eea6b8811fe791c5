using System;
using System.IO;
using Xunit;

namespace Tests
{
  public class DocumentTests
  {
    [Fact]
    public void EditsInTheEditorAreSavedWithTheFilesLineEndings()
    {
      using (var shell = new TestShell())
      {
        shell.Write("Calculator/Crlf.cs", "namespace Sample\r\n{\r\n  class Crlf { }\r\n}\r\n");
        shell.Run("open Sample.sln");
        shell.Run("watch EditorDocuments.OpenDocuments.AddRemove");
        shell.Run("doc open Calculator/Calculator.cs");
        Assert.Contains("[signal] EditorDocuments.OpenDocuments.AddRemove added " + Path.Combine(shell.SampleFolder, "Calculator", "Calculator.cs"), shell.Log);

        shell.Run("doc type Calculator/Calculator.cs 5 5 '// adds\n    '");
        shell.Run("doc replace Calculator/Calculator.cs 'a + b' 'b + a'");
        Assert.Throws<ArgumentException>(() => shell.Run("doc replace Calculator/Calculator.cs 'a * b' 'b * a'"));
        var text = shell.Run("doc text Calculator/Calculator.cs");
        Assert.Contains("  {\n    // adds\n    public int Add(int a, int b) => b + a;\n", text);
        shell.Run("doc save Calculator/Calculator.cs");
        Assert.Equal(text, File.ReadAllText(Path.Combine(shell.SampleFolder, "Calculator", "Calculator.cs")));

        // Rider holds the text with LF line breaks, and saves it with the file's own
        shell.Run("doc open Calculator/Crlf.cs");
        Assert.Equal("namespace Sample\n{\n  class Crlf { }\n}\n", shell.Run("doc text Calculator/Crlf.cs"));
        shell.Run("doc type Calculator/Crlf.cs 3 3 'int x;\n  '");
        shell.Run("doc save Calculator/Crlf.cs");
        Assert.Equal("namespace Sample\r\n{\r\n  int x;\r\n  class Crlf { }\r\n}\r\n", File.ReadAllText(Path.Combine(shell.SampleFolder, "Calculator", "Crlf.cs")));

        shell.Run("doc close Calculator/Calculator.cs");
        Assert.Contains("[signal] EditorDocuments.OpenDocuments.AddRemove removed " + Path.Combine(shell.SampleFolder, "Calculator", "Calculator.cs"), shell.Log);
        Assert.Throws<ArgumentException>(() => shell.Run("doc text Calculator/Calculator.cs"));
      }
    }
  }
}
