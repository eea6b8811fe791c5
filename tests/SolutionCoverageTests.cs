using System.IO;
using Xunit;

namespace Tests
{
  public class SolutionCoverageTests
  {
    [Fact]
    public void StoredSolutionCoverageIsBoundOnOpenWithTheSolutionStructure()
    {
      using (var shell = new TestShell())
      {
        shell.Run("open Sample.sln");
        Assert.DoesNotContain("local workspace created", shell.Log);
        var directory = shell.Run("call ISolutionCoverageDataLocationProvider.GetDirectory");
        Assert.StartsWith(Path.Combine(shell.HostFolder, "CoverageData", "_Sample."), directory);
        shell.Run("close");

        Directory.CreateDirectory(Path.Combine(directory, "Snapshot"));
        shell.Run("open Sample.sln");
        Assert.Contains("[workspace] cumulative snapshot opened: snapshot.utdcvr", shell.Log);
        Assert.Contains("[coverage tree] solution structure: 1 folders, 3 projects", shell.Log);
        shell.Write("Calculator/Calculator.csproj", File.ReadAllText(Path.Combine(shell.SampleFolder, "Calculator/Calculator.csproj")).Replace("Sample.Calculator", "Sample.Arithmetic"));
        shell.Run("reload");
        Assert.Contains("[coverage tree] project Calculator (Sample.Arithmetic)", shell.Log);
      }
    }
  }
}
