/*
 * Drives a TestShell through text commands to check snapshot-level components of a covered run:
 * per-snapshot settings, exclude filters built from coverage nodes, the adjustable workspace host
 * timeout, and browser activation and test navigation. Most tests start from Covered, so one
 * snapshot already exists when the test body runs. Assertions compare the shell's text replies and
 * its accumulated Log, and each shell is disposed by its using block.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
  public class SnapshotComponentsTests
  {
    /// <summary>
    /// The watch is issued before the action so that the activation signal raised by the run
    /// reaches the log, where the browser test counts it exactly once.
    /// </summary>
    private static TestShell Covered()
    {
      var shell = new TestShell();
      shell.Run("open Sample.sln");
      shell.Run("watch ISolutionCoverageBrowserActivator.ActivationRequested");
      shell.Run("action 5286 Sample.Tests.CalculatorTests.AddsTwoNumbers");
      return shell;
    }

    [Fact]
    public void TheSnapshotsSettingsFileIsKeptBesideItAndUnloadedWithIt()
    {
      using (var shell = Covered())
      {
        // A value written through the snapshot provider stays out of the general settings, which
        // still report False, and is stored in a separate file under CoverageData.
        shell.Run("call ISnapshotSettingsProvider.SetValue GeneralSettingsKey.HideAutoProperties true");
        Assert.Equal("GeneralSettingsKey.HideAutoProperties = False", shell.Run("settings get GeneralSettingsKey.HideAutoProperties"));
        // Single throws on zero or several matches, so exactly one snapshot settings file must
        // have been written.
        var settingsFile = Directory.GetFiles(Path.Combine(shell.HostFolder, "CoverageData"), "snapshot.utdcvr.settings", SearchOption.AllDirectories).Single();
        Assert.Contains("GeneralSettingsKey.HideAutoProperties", File.ReadAllText(settingsFile));

        shell.Run("restart");
        // The unload message names the snapshot file, which is the settings path with ".settings"
        // removed.
        Assert.Contains("Settings for '" + settingsFile.Replace(".settings", "") + "' has been unloaded", shell.Log);
        shell.Run("open Sample.sln");
        // After reopening, the value is read back from the kept file, not from the general
        // settings.
        Assert.Equal("True", shell.Run("call ISnapshotSettingsProvider.GetValue GeneralSettingsKey.HideAutoProperties"));
      }
    }

    [Fact]
    public void ExcludingCoverageNodesAddsSolutionFiltersThatTheNextRunFollows()
    {
      using (var shell = Covered())
      {
        // No node has id 999, so no filter can be built from it.
        Assert.Equal("False", shell.Run("call ICoverageFiltersAdder.CanAddFiltersByCoverageNodes 999"));
        // The tree prints each node with covered/total counts and a "#id"; the regex takes the id
        // of Divide, which has none of its 3 statements covered.
        var divide = System.Text.RegularExpressions.Regex.Match(shell.Run("tree"), "Divide\\(int, int\\) 0/3 #(\\d+)").Groups[1].Value;
        Assert.Equal("True", shell.Run("call ICoverageFiltersAdder.CanAddFiltersByCoverageNodes " + divide));
        shell.Run("call ICoverageFiltersAdder.AddExcludeFiltersByCoverageNodes " + divide);
        // The exclude filter's masks come from the node: module and class Sample.Calculator,
        // function Divide.
        Assert.Contains("ExcludeFilters=[{ModuleMask=Sample.Calculator, ModuleVersionMask=*, ClassMask=Sample.Calculator, FunctionMask=Divide, IsEnabled=True}]",
          shell.Run("call IFilterSettingsManager.TryGetCoverageFiltersForScope Solution"));
        shell.Run("action 1998");
        // After the next run, Divide is gone from the tree while Add keeps 1 of 1 covered.
        var tree = shell.Run("tree");
        Assert.Contains("Add(int, int) 1/1", tree);
        Assert.DoesNotContain("Divide(int, int)", tree);
      }
    }

    [Fact]
    public void TheWorkspaceHostTimeoutHalvesAfterAFastStartAndDoublesUpToTwoMinutesAfterATimeout()
    {
      using (var shell = new TestShell())
      {
        shell.Run("settings set GeneralSettingsKey.WorkspaceHostInitializationTimeout 40000");
        // Trace: with a 40000 ms timeout, a start in 10000 ms leaves it unchanged, while 9999 ms
        // halves it to 20000.
        shell.Run("call IAdjustableWorkspaceInitializationTimeoutProvider.AdjustOnWorkspaceInitialized 10000");
        Assert.Equal("40000", shell.Run("call IAdjustableWorkspaceInitializationTimeoutProvider.GetTimeout"));
        shell.Run("call IAdjustableWorkspaceInitializationTimeoutProvider.AdjustOnWorkspaceInitialized 9999");
        Assert.Equal("20000", shell.Run("call IAdjustableWorkspaceInitializationTimeoutProvider.GetTimeout"));
        // Each timeout doubles the value: 20000 to 40000 to 80000, then 160000 is capped at 120000
        // and stays there.
        foreach (var expected in new[] { "40000", "80000", "120000", "120000" })
        {
          shell.Run("call IAdjustableWorkspaceInitializationTimeoutProvider.AdjustOnTimeoutOccured");
          Assert.Equal(expected, shell.Run("call IAdjustableWorkspaceInitializationTimeoutProvider.GetTimeout"));
        }

        shell.Run("settings set GeneralSettingsKey.EnableWorkspaceHostDebugInternal true");
        shell.Run("open Sample.sln");
        shell.Run("action 5286 Sample.Tests.CalculatorTests.AddsTwoNumbers");
        Assert.Contains("[workspace] host started (debug mode on, log level none, timeout 120000 ms)", shell.Log);
        // The host started with the 120000 ms timeout, and the start it then reports halves the
        // value to 60000.
        Assert.Equal("60000", shell.Run("call IAdjustableWorkspaceInitializationTimeoutProvider.GetTimeout"));
      }
    }

    [Fact]
    public void ACoverLaunchActivatesTheBrowserAndTheNavigatorFindsItsTest()
    {
      using (var shell = Covered())
      {
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(shell.Log, "ISolutionCoverageBrowserActivator.ActivationRequested"));
        Assert.Equal("True", shell.Run("call IUnitTestNavigator.TryNavigateTo Sample.Tests.CalculatorTests.SubtractsWrongly"));
        Assert.Contains("[navigation] " + Path.Combine(shell.SampleFolder, "Calculator.Tests", "CalculatorTests.cs") + ":11", shell.Log);
        Assert.StartsWith(Path.Combine(shell.HostFolder, "UnitTestSessionCoverageSnapshots", "_Sample."), shell.Run("call IUnitTestSessionSnapshotLocationProvider.GetRootDirectory"));
        // The reply of settings set is joined to the filter list, so the mask may appear in either
        // part.
        Assert.Contains("ModuleMask=JetBrains.ReSharper.TaskRunner*", shell.Run("settings set GeneralSettingsKey.PredefinedFiltersType ExcludeSystemAndDotCover") + shell.Run("call ISolutionFiltersProvider.GetCoverageFilters"));
      }
    }
  }
}
