/*
 * Exercises solution-wide coverage through TestShell: coverage kept across edits, restarts and
 * assembly renames, notifications for aborted or unbuilt runs, the tracker and routine for tests
 * without coverage data, and preloaded task runners. Open gives a fresh shell with the sample
 * solution loaded, and Edit rewrites a sample file with one text replacement. Tests read state
 * back through call commands, the printed tree and the shell's Log.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
  public class SolutionCoverageTests
  {
    private static TestShell Open()
    {
      var shell = new TestShell();
      shell.Run("open Sample.sln");
      return shell;
    }

    /// <summary>
    /// Reads the current text from SampleFolder, replaces every occurrence of from, and writes the
    /// result through the shell so the shell sees the change; if from is absent the file is written
    /// back unchanged.
    /// </summary>
    private static void Edit(TestShell shell, string file, string from, string to) =>
      shell.Write(file, File.ReadAllText(Path.Combine(shell.SampleFolder, file)).Replace(from, to));

    [Fact]
    public void SolutionCoverageIsKeptAcrossRestartsAndFollowsTheSolutionAndItsSessions()
    {
      using (var shell = Open())
      {
        shell.Run("action 5286 Sample.Tests.CalculatorTests.AddsTwoNumbers");
        // a line added above the tests moves them: they stay the same tests, with their coverage
        Edit(shell, "Calculator.Tests/CalculatorTests.cs", "using Xunit;", "using Xunit;\n// note");
        shell.Run("build");
        // Node ids are stripped because they may differ after a restart, while every name and
        // count must match.
        var tree = Regex.Replace(shell.Run("tree"), " #[0-9]+", "");
        shell.Run("restart");
        shell.Run("open Sample.sln");
        Assert.Equal(tree, Regex.Replace(shell.Run("tree"), " #[0-9]+", ""));
        // the session's results come back with it: the markup counts the passed test
        shell.Run("doc open Calculator/Calculator.cs");
        Assert.Contains("lines 5-5 dotCover Code Marker (Covered by Successful Tests)", shell.Run("rd markup Calculator/Calculator.cs"));
        Assert.Contains("[coverage tree] solution structure: 1 folders, 3 projects", shell.Log);
        // Only one launch finished, so the restored coverage and markup come back without running
        // the tests again.
        Assert.Equal(1, Regex.Matches(shell.Log, "Launch finished").Count);

        Edit(shell, "Calculator/Calculator.csproj", "Sample.Calculator", "Sample.Arithmetic");
        shell.Run("reload");
        Assert.Contains("[coverage tree] project Calculator (Sample.Arithmetic)", shell.Log);
        // After the rename and reload, and before a build, the old assembly name no longer appears
        // anywhere in the tree.
        Assert.DoesNotContain("Sample.Calculator", shell.Run("tree"));
        shell.Run("build");
        // The renamed assembly is rebuilt but has no coverage yet: 0 of 4.
        Assert.Contains("  Sample.Arithmetic 0/4", shell.Run("tree"));

        shell.Run("session close AddsTwoNumbers");
        Assert.Contains("[workspace] data of a closed session removed", shell.Log);
        // Closing the session drops its data, so the test shows 0 of 1 again.
        Assert.Contains("AddsTwoNumbers() 0/1", shell.Run("tree"));
      }
    }

    [Fact]
    public void NotificationsTellOfRunsAbortedOrNotBuiltUntilTheSessionsNextLaunch()
    {
      using (var shell = Open())
      {
        shell.Run("watch ISolutionCoverageNotificationsSink.Notifications.AddRemove");
        // The launch is started without waiting so that abort can interrupt it while coverage is
        // in progress.
        shell.Run("start action 5286 Sample.Tests.CalculatorTests.AddsTwoNumbers");
        shell.Run("abort");
        Assert.Contains("added Operation: AddsTwoNumbers: Coverage analysis is in progress...", shell.Log);
        // Only the aborted warning remains; the in-progress operation was added earlier and is no
        // longer listed.
        Assert.Equal("[Warning: AddsTwoNumbers: Coverage analysis was aborted]", shell.Run("call ISolutionCoverageNotificationsSink.Notifications"));
        shell.Run("action 5286 Sample.Tests.CalculatorTests.AddsTwoNumbers");
        // A later launch of the same session clears its warning.
        Assert.Equal("[]", shell.Run("call ISolutionCoverageNotificationsSink.Notifications"));

        // Turning "a + b" into "a +" makes the build fail, which is reported with the same aborted
        // warning.
        Edit(shell, "Calculator/Calculator.cs", "a + b", "a +");
        shell.Run("action 5286 Sample.Tests.CalculatorTests.SubtractsWrongly");
        Assert.Contains("error CS1525", shell.Log);
        Assert.Contains("[launch] error: Build failed", shell.Log);
        Assert.Equal("[Warning: SubtractsWrongly: Coverage analysis was aborted]", shell.Run("call ISolutionCoverageNotificationsSink.Notifications"));
      }
    }

    [Fact]
    public void TestsWithoutCoverageDataInASessionAreCoveredByTheRoutine()
    {
      using (var shell = Open())
      {
        Edit(shell, "Calculator/Calculator.cs", "a + b", "a +");
        // The build fails, so the CalculatorTests session has tests without coverage data.
        shell.Run("action 5286 Sample.Tests.CalculatorTests");
        Assert.Equal("True", shell.Run("call ISolutionCoverageMissingCoverageInfoTracker.TestCoverageInfoIsMissing CalculatorTests Sample.Tests.CalculatorTests.SubtractsWrongly"));
        Assert.Equal("[CalculatorTests]", shell.Run("call ISolutionCoverageMissingCoverageInfoTracker.SessionsWithMissingCoverageInfo"));

        // Restores the expression broken above, since that edit left "a +;" in the source.
        Edit(shell, "Calculator/Calculator.cs", "a +;", "a + b;");
        shell.Run("call ICoverTestsWithMissingCoverageInfoRoutine.Execute CalculatorTests");
        // The routine relaunches the session's 2 tests, after which the tracker reports nothing
        // missing.
        Assert.Contains("[launch] Cover 2 test(s) in session CalculatorTests", shell.Log);
        Assert.Equal("False", shell.Run("call ISolutionCoverageMissingCoverageInfoTracker.TestCoverageInfoIsMissing CalculatorTests Sample.Tests.CalculatorTests.SubtractsWrongly"));
        Assert.Equal("[]", shell.Run("call ISolutionCoverageMissingCoverageInfoTracker.SessionsWithMissingCoverageInfo"));

        shell.Run("call ICoverTestsWithMissingCoverageInfoRoutine.Execute CalculatorTests");
        // The second Execute, run when nothing is missing, adds no finished launch, so only two
        // are counted.
        Assert.Equal(2, Regex.Matches(shell.Log, "Launch finished").Count);
      }
    }

    [Fact]
    public void PreloadedRunnersWaitForTheNextRunAndFollowTheirSettings()
    {
      using (var shell = Open())
      {
        shell.Run("action 5286 Sample.MsTests.CalculatorMsTests.AddsNegatives");
        // The first run creates one runner and binds none, yet its coverage is still recorded.
        Assert.Contains("Runner list updated: 1 runners created, 0 runners killed. Total runners: 1", shell.Log);
        Assert.DoesNotContain("Bind preloaded task runner", shell.Log);
        Assert.Equal("False", shell.Run("call ISolutionCoverageMissingCoverageInfoTracker.TestCoverageInfoIsMissing AddsNegatives Sample.MsTests.CalculatorMsTests.AddsNegatives"));

        shell.Run("action 5286 Sample.Tests.CalculatorTests.AddsTwoNumbers");
        // The next run binds to the runner preloaded after the first one.
        Assert.Matches("Bind preloaded task runner \\S+ with run", shell.Log);
        shell.Run("settings set GeneralSettingsKey.UseNGenImages false global");
        // Changing the global NGen setting kills the preloaded runner and creates a replacement,
        // whose profiling logs NGen off.
        Assert.Contains("1 runners created, 1 runners killed. Total runners: 1", shell.Log);
        Assert.Matches("StartProfiling .*, NGen off", shell.Log);

        // Later checks look only at the log text written after this point.
        var before = shell.Log.Length;
        shell.Run("settings set GeneralSettingsKey.UsePreloadedCoverageTaskRunners false");
        shell.Run("action 5286 Sample.Tests.CalculatorTests.AddsTwoNumbers");
        Assert.Contains("[profiler] StartProfiling", shell.Log.Substring(before));
        Assert.DoesNotContain("Bind preloaded", shell.Log.Substring(before));
        // With preloading off, the run starts profiling itself, binds nothing, and its runner is
        // killed afterwards.
        Assert.Contains("[profiler] killed", shell.Log.Substring(before));
      }
    }
  }
}
