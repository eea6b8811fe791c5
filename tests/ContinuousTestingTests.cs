/*
 * Drives a scripted TestShell on a sample solution to check continuous testing. It covers run
 * modes on build, the cover mode, trigger suspension, the on-save trigger, the options page,
 * outdating after edits, and mapping a file position to a coverage tree node. Most steps record
 * shell.Log.Length before a command and read the Substring from there. That way each assertion
 * sees only what that one command logged. Every shell is disposed through using.
 */
using System;
using System.Linq;
using Xunit;

namespace Tests
{
  public class ContinuousTestingTests
  {
    /// <summary>A shell with the CalculatorTests session, covered once, in a continuous testing mode (by its id).</summary>
    private static TestShell InMode(int mode)
    {
      var shell = new TestShell();
      shell.Run("open Sample.sln");
      shell.Run("action 5286 Sample.Tests.CalculatorTests");
      // The mode ids follow the numbering of AvailableRunModes checked in the first test, and 0
      // starts no launch at all.
      shell.Run("rd set 'UnitTestModel.Sessions[CalculatorTests].ContinuousTestingMode' " + mode);
      return shell;
    }

    /// <summary>
    /// Splitting on the part yields one more piece than there are non-overlapping matches; for
    /// example, "a,b,a" split on "a" gives 3 pieces, so the count is 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

    [Fact]
    public void ABuildRunsAllTestsInRunAllAndOnlyNewAndOutdatedOnesInRunNewAndOutdated()
    {
      using (var shell = InMode(1))
      {
        // Keeps only the indented lines of the rd output and drops everything from the first '('
        // on, so each entry reduces to its id and name.
        Assert.Equal(new[] { "1 Run All Tests", "2 Run New and Outdated Tests", "3 Cover New and Outdated Tests" },
          shell.Run("rd get UnitTestModel.ContinuousTestingProperties.AvailableRunModes").Split('\n').Where(line => line.StartsWith("  ")).Select(line => line.Trim().Split('(')[0].Trim()));
        // Without this offset, text logged by the earlier coverage run would also satisfy the
        // assertions.
        var before = shell.Log.Length;
        shell.Run("build");
        var log = shell.Log.Substring(before);
        Assert.Contains("[launch] Process 2 test(s) in session CalculatorTests", log);
        Assert.Contains("[launch] Sample.Tests.CalculatorTests.AddsTwoNumbers: passed", log);

        // Right after a full run, no test is new or outdated, so mode 2 has nothing to launch.
        shell.Run("rd set 'UnitTestModel.Sessions[CalculatorTests].ContinuousTestingMode' 2");
        before = shell.Log.Length;
        shell.Run("build");
        Assert.Contains("[launch] Nothing to run in session CalculatorTests", shell.Log.Substring(before));
        // a test added to the session's class joins it, and only it runs
        shell.Run("edit Calculator.Tests/CalculatorTests.cs 'Add(2, 2));' 'Add(2, 2));\n\n    [Fact]\n    public void AddsZero() => Assert.Equal(2, new Calculator().Add(2, 0));'");
        before = shell.Log.Length;
        shell.Run("build");
        Assert.Contains("[launch] Process 1 test(s) in session CalculatorTests", shell.Log.Substring(before));
        Assert.Contains("Sample.Tests.CalculatorTests.AddsZero: Success", shell.Run("sessions"));

        // In mode 0 a build must not log any launch line.
        shell.Run("rd set 'UnitTestModel.Sessions[CalculatorTests].ContinuousTestingMode' 0");
        before = shell.Log.Length;
        shell.Run("build");
        Assert.DoesNotContain("[launch]", shell.Log.Substring(before));
      }
      // Rider offers Cover New and Outdated only on Windows
      using (var shell = new TestShell(windows: false))
      {
        shell.Run("open Sample.sln");
        Assert.DoesNotContain("Cover New and Outdated", shell.Run("rd get UnitTestModel.ContinuousTestingProperties.AvailableRunModes"));
      }
    }

    [Fact]
    public void CoverNewAndOutdatedCoversAgainOnlyTheTestsOfChangedCode()
    {
      using (var shell = InMode(3))
      {
        // Adds a second session for a single MS test, also set to mode 3, before editing Add's
        // body.
        shell.Run("action 5286 Sample.MsTests.CalculatorMsTests.DividesSixByThree");
        shell.Run("rd set 'UnitTestModel.Sessions[DividesSixByThree].ContinuousTestingMode' 3");
        shell.Run("edit Calculator/Calculator.cs 'a + b' 'b + a'");
        var before = shell.Log.Length;
        shell.Run("build");
        var log = shell.Log.Substring(before);
        // Only CalculatorTests covers Add, so its 2 tests are covered again, while the
        // DividesSixByThree session has nothing to run.
        Assert.Contains("[launch] ContinuousTestingHostProviderId 2 test(s) in session CalculatorTests", log);
        Assert.Contains("[launch] Nothing to run in session DividesSixByThree", log);
        Assert.Contains("[workspace] coverage of 2 test(s) stored", log);

        // covered again, they are not outdated any more; a layout change moves the coverage with the code
        shell.Run("edit Calculator/Calculator.cs 'public int Add' '\n    public int Add'");
        before = shell.Log.Length;
        shell.Run("build");
        Assert.Contains("[launch] Nothing to run in session CalculatorTests", shell.Log.Substring(before));
        Assert.Contains("Add(int, int) 1/1", shell.Run("tree"));
        // a new test of the session's class is covered, the others are not run again
        shell.Run("edit Calculator.Tests/CalculatorTests.cs 'Add(2, 2));' 'Add(2, 2));\n\n    [Fact]\n    public void DividesByOne() => Assert.Equal(2, new Calculator().Divide(2, 1));'");
        before = shell.Log.Length;
        shell.Run("build");
        Assert.Contains("[launch] ContinuousTestingHostProviderId 1 test(s) in session CalculatorTests", shell.Log.Substring(before));
        Assert.Contains("Divide(int, int) 2/3", shell.Run("tree"));
      }
    }

    [Fact]
    public void ASuspendedTriggerStartsNothingUntilItIsResumedOnce()
    {
      using (var shell = InMode(1))
      {
        // While suspended, a build is logged as detected but nothing is launched.
        shell.Run("call IContinuousTestingTriggerSuspender.Suspend");
        var before = shell.Log.Length;
        shell.Run("build");
        var log = shell.Log.Substring(before);
        Assert.Contains("Build event detected, but trigger is suspended now", log);
        Assert.DoesNotContain("[launch]", log);

        shell.Run("call IContinuousTestingTriggerSuspender.Resume");
        // A second Resume after a single Suspend is expected to throw ApplicationException.
        Assert.Throws<ApplicationException>(() => shell.Run("call IContinuousTestingTriggerSuspender.Resume"));
        before = shell.Log.Length;
        shell.Run("build");
        Assert.Contains("[launch] Process 2 test(s) in session CalculatorTests", shell.Log.Substring(before));
      }
    }

    [Fact]
    public void OnSaveContinuousTestingBuildsByItselfRestartsWhenSavedAgainAndStopsAtCompileErrors()
    {
      using (var shell = InMode(1))
      {
        // Choosing Save on the options page must store OnSave in
        // ContinuousTestingSettings.TriggerMode.
        shell.Run("options set RiderDotCoverContinuousTestingPageId 'Automatically start tests in continuous testing sessions on:' Save");
        Assert.EndsWith("= OnSave", shell.Run("settings get ContinuousTestingSettings.TriggerMode"));
        shell.Run("doc open Calculator/Calculator.cs");
        var before = shell.Log.Length;
        // The first save starts without waiting, and the second one arrives while it runs. The log
        // must show an abort, two finished launches, and AddsTwoNumbers passing just once.
        shell.Run("start doc save Calculator/Calculator.cs");
        shell.Run("doc save Calculator/Calculator.cs");
        var log = shell.Log.Substring(before);
        Assert.Contains("[launch] Aborting", log);
        Assert.Equal(2, Count(log, "[launch] Launch finished"));
        Assert.Equal(1, Count(log, "[launch] Sample.Tests.CalculatorTests.AddsTwoNumbers: passed"));
        // its own build doesn't trigger it
        Assert.DoesNotContain("[ContinuousTestingBuildTrigger] ContinuousTestingBuildTrigger.Fired fired", log);

        // 'a +' no longer compiles, so the save-triggered build fails and no test reaches a passed
        // line.
        shell.Run("doc replace Calculator/Calculator.cs 'a + b' 'a +'");
        before = shell.Log.Length;
        shell.Run("doc save Calculator/Calculator.cs");
        log = shell.Log.Substring(before);
        Assert.Contains("[launch] error: Build failed: The build of project Calculator failed", log);
        Assert.DoesNotContain(": passed", log);
      }
    }

    [Fact]
    public void TheOptionsPageShowsThePsiBasedDetectionBoxInInternalModeOnly()
    {
      using (var shell = new TestShell())
      {
        // Outside internal mode the page shows no Psi option at all.
        Assert.DoesNotContain("Psi", shell.Run("options RiderDotCoverContinuousTestingPageId"));
        // InternalMode is a static setting shared by every test, so the finally block restores it
        // even when setting the option throws.
        JetBrains.Application.Environment.RunsProducts.ProductConfigurations.InternalMode = true;
        try
        {
          shell.Run("options set RiderDotCoverContinuousTestingPageId 'Use Psi-based changes detection' false");
        }
        finally
        {
          JetBrains.Application.Environment.RunsProducts.ProductConfigurations.InternalMode = false;
        }
        Assert.Equal("ContinuousTestingSettings.UsePsiBasedChangesDetection = False", shell.Run("settings get ContinuousTestingSettings.UsePsiBasedChangesDetection"));
      }
    }

    /// <summary>The CalculatorTests and DividesSixByThree sessions, covered once; the test file and the calculator open in editors.</summary>
    private static TestShell CoveredAndOpen()
    {
      // Mode 0 keeps edits from launching anything, so outdating can be read from the sessions
      // list.
      var shell = InMode(0);
      shell.Run("action 5286 Sample.MsTests.CalculatorMsTests.DividesSixByThree");
      shell.Run("doc open Calculator.Tests/CalculatorTests.cs");
      shell.Run("doc open Calculator/Calculator.cs");
      return shell;
    }

    /// <summary>The tests that the sessions show outdated.</summary>
    private static string[] Outdated(TestShell shell) =>
      shell.Run("sessions").Split('\n').Where(line => line.EndsWith(", outdated")).Select(line => line.Trim().Split(':')[0]).ToArray();

    [Fact]
    public void EditingATestsBodyOutdatesThatTest()
    {
      using (var shell = CoveredAndOpen())
      {
        // Changes only the expected value inside AddsTwoNumbers, so only that test becomes
        // outdated.
        shell.Run("doc replace Calculator.Tests/CalculatorTests.cs '(5, new' '(6, new'");
        Assert.Equal(new[] { "Sample.Tests.CalculatorTests.AddsTwoNumbers" }, Outdated(shell));
      }
    }

    [Fact]
    public void EditingCoveredCodeOutdatesTheTestsThatCoverItOnlyWithPsiBasedDetection()
    {
      using (var shell = CoveredAndOpen())
      {
        // The edited check sits in code covered only by DividesSixByThree, so only that test is
        // expected outdated.
        shell.Run("doc replace Calculator/Calculator.cs 'b == 0' 'b <= 0'");
        Assert.Equal(new[] { "Sample.MsTests.CalculatorMsTests.DividesSixByThree (net48)" }, Outdated(shell));

        // With Psi-based detection off, editing Add must not outdate AddsTwoNumbers, and the list
        // stays as before.
        shell.Run("settings set ContinuousTestingSettings.UsePsiBasedChangesDetection false");
        shell.Run("doc replace Calculator/Calculator.cs 'a + b' 'a - b'");
        Assert.Equal(new[] { "Sample.MsTests.CalculatorMsTests.DividesSixByThree (net48)" }, Outdated(shell));
      }
    }

    [Fact]
    public void APlaceInAFileGivesTheCoverageTreeNodeOfItsMethodOrType()
    {
      using (var shell = CoveredAndOpen())
      {
        var tree = shell.Run("tree").Split('\n');
        // Locates the Add line in the tree; Node reads the node id as the last space-separated
        // token of a tree line.
        var add = Array.FindIndex(tree, line => line.Trim().StartsWith("Add(int, int) "));
        string Node(int line) => "coverageNodeId = " + tree[line].Split(' ').Last();
        // Queries the mapper with a line:column place in Calculator.cs for workspace1.
        string At(string place) => shell.Run("call IDocumentToCoverageTreeMapper.TryGetCoverageNodeIdByDocumentOffset Calculator/Calculator.cs:" + place + " workspace1");
        Assert.Equal("True\n" + Node(add), At("5:35"));
        // A place inside the method below Add maps to the next tree node.
        Assert.Equal("True\n" + Node(add + 1), At("9:9"));
        // the class's own lines give the class; outside a class, none
        Assert.Equal("True\n" + Node(add - 1), At("4:3"));
        Assert.Equal("False\ncoverageNodeId = null", At("2:1"));
      }
    }
  }
}
