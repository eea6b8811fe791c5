/*
 * Drives a TestShell through an opened sample solution, runs numbered actions as command strings,
 * and checks the shell's log, session list and coverage tree. The log accumulates every command's
 * output, so assertions can check what a command returned and what it logged on the way.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
  public class CoverRunTests
  {
    /// <summary>
    /// Every test starts from the same opened solution; the caller owns the returned shell and
    /// disposes it.
    /// </summary>
    private static TestShell Open()
    {
      var shell = new TestShell();
      shell.Run("open Sample.sln");
      return shell;
    }

    [Fact]
    public void CoveringATestKeepsWhatItExecutedInTheSolutionCoverage()
    {
      using (var shell = Open())
      {
        shell.Run("action 5286 Sample.Tests.CalculatorTests.AddsTwoNumbers");
        Assert.Contains("[launch] Sample.Tests.CalculatorTests.AddsTwoNumbers: passed", shell.Log);
        Assert.Contains("Sample.Tests.CalculatorTests.AddsTwoNumbers: Success", shell.Run("sessions"));
        var tree = shell.Run("tree");
        Assert.Contains("Add(int, int) 1/1", tree);
        Assert.Contains("Divide(int, int) 0/3", tree);
        // Single() throws unless exactly one snapshot file exists anywhere under CoverageData
        // after the run.
        var snapshot = Directory.GetFiles(Path.Combine(shell.HostFolder, "CoverageData"), "snapshot.utdcvr", SearchOption.AllDirectories).Single();
        // The snapshot sits in a Snapshot subfolder of a folder named after the solution plus a
        // possibly negative number.
        Assert.Matches("_Sample\\.-?[0-9]+/Snapshot$", Path.GetDirectoryName(snapshot));
        // No temp coverage file that the log mentions may still exist after the run.
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "dotCover-*.dcvr").Where(file => shell.Log.Contains(file)));
      }
    }

    [Fact]
    public void CoverActionsRunTheSolutionTheCurrentSessionAndEachTargetFramework()
    {
      using (var shell = Open())
      {
        shell.Run("action 1998");
        var sessions = shell.Run("sessions");
        Assert.Contains("* All tests from Solution", sessions);
        Assert.Contains("Sample.MsTests.CalculatorMsTests.AddsNegatives (net472): Success", sessions);
        Assert.Contains("Sample.Tests.CalculatorTests.SubtractsWrongly: Failed (Xunit.Sdk.EqualException", sessions);

        shell.Run("action 6698");
        // The log is never cleared, so this count includes lines written by earlier actions in the
        // same test.
        Assert.Equal(2, Regex.Matches(shell.Log, "Cover 6 test\\(s\\) in session All tests from Solution").Count);

        shell.Run("action 334164614 Sample.MsTests.CalculatorMsTests.DividesSixByThree");
        Assert.Contains("Cover 2 test(s) in session All tests from Solution", shell.Log);
        // The three passes are counted over the whole log, so earlier runs of this test are
        // included.
        Assert.Equal(3, Regex.Matches(shell.Log, "DividesSixByThree \\(net472\\): passed").Count);
      }
    }
  }
}
