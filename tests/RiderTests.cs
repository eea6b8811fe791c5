/*
 * Checks the front-end side of coverage through a TestShell. This covers the solution coverage
 * browser, its coverage tree and statistics modes, and saving and dropping coverage data. It also
 * covers background tasks and balloons, the options page, the platform check, and the build-time
 * product description. Most tests start from Covered, which watches the browser's busy flag and
 * activation signal before the first run so that their changes reach the log.
 */
using System.IO;
using System.Linq;
using JetBrains.Application.BuildScript.Compile;
using JetBrains.dotCover.RiderPlugin.BuildScript;
using Xunit;

namespace Tests
{
  public class RiderTests
  {
    /// <summary>
    /// The windows flag goes to the shell's constructor; one test passes false to check the
    /// non-Windows path.
    /// </summary>
    private static TestShell Covered(bool windows = true)
    {
      var shell = new TestShell(windows);
      shell.Run("open Sample.sln");
      shell.Run("rd watch DotCoverModel.SolutionCoverageBrowser.IsBusy");
      shell.Run("rd watch DotCoverModel.SolutionCoverageBrowser.ActivationRequested");
      shell.Run("action 5286 Sample.Tests.CalculatorTests");
      return shell;
    }

    [Fact]
    public void TheFrontEndListsTheWorkspaceAndItsCoverageTreeAndKeepsItsHighlightingSetting()
    {
      using (var shell = Covered())
      {
        // The first coverage run creates workspace1, and the browser points at it.
        Assert.Equal("workspace1", shell.Run("rd get DotCoverModel.SolutionCoverageBrowser.WorkspaceId"));
        var tree = shell.Run("rd tree workspace1");
        // Each tree line shows the node id, name, kind, percentage and covered/total statements;
        // Divide has three statements.
        Assert.Contains("#5 Add(int, int) (Method) 100%, 1/1", tree);
        Assert.Contains("#6 Divide(int, int) (Method) 0%, 0/3", tree);
        // Node 1 has one child, an assembly with 1 of its 4 statements covered, which gives 25%.
        Assert.Equal("[#2 Sample.Calculator (Assembly) 25%, 1/4]", shell.Run("rd call DotCoverModel.Workspaces[workspace1].Snapshot.CoverageTree.GetChildren 1"));
        // a node's icon shows its modifiers
        shell.Run("edit Calculator.Tests/CalculatorTests.cs 'Add(2, 2));' 'Add(2, 2));\n\n    private static int Two() => 2;'");
        shell.Run("build");
        Assert.Contains("Two() (Method+ModifiersPrivate+ModifiersStatic) 0%, 0/1", shell.Run("rd tree workspace1"));
        // The watch is set before the run so that the tree-changed signal appears in the log.
        shell.Run("rd watch DotCoverModel.Workspaces[workspace1].Snapshot.CoverageTree.TreeDataChanged");
        shell.Run("action 5286 Sample.MsTests.CalculatorMsTests.DividesSixByThree");
        Assert.Contains("[rd] DotCoverModel.Workspaces[workspace1].Snapshot.CoverageTree.TreeDataChanged", shell.Log);
        // DividesSixByThree covers 2 of Divide's 3 statements, shown as 66%, so the percentage is
        // truncated rather than rounded.
        Assert.Contains("Divide(int, int) (Method) 66%, 2/3", shell.Run("rd tree workspace1"));

        // The snapshot flag is mirrored into the highlighting state component and survives a
        // restart.
        shell.Run("rd set DotCoverModel.Workspaces[workspace1].Snapshot.Configuration.HighlightingEnabled false");
        Assert.Equal("False", shell.Run("call ISnapshotHighlightingState.HighlightingEnabled").Split('=').Last().TrimEnd('}'));
        shell.Run("restart");
        shell.Run("open Sample.sln");
        Assert.Equal("False", shell.Run("rd get DotCoverModel.Workspaces[workspace1].Snapshot.Configuration.HighlightingEnabled"));
      }
    }

    [Fact]
    public void TheSolutionCoverageBrowserCountsBySessionOrSelectionAndSavesOrDropsTheData()
    {
      using (var shell = Covered())
      {
        Assert.Contains("[rd] DotCoverModel.SolutionCoverageBrowser.IsBusy True", shell.Log);
        // Busy must turn True during the run, and the last logged value must be False.
        Assert.Equal("[rd] DotCoverModel.SolutionCoverageBrowser.IsBusy False", shell.Log.Split('\n').Last(line => line.Contains(".IsBusy")).Trim());
        Assert.Contains("[rd] DotCoverModel.SolutionCoverageBrowser.ActivationRequested", shell.Log);
        shell.Run("action 5286 Sample.MsTests.CalculatorMsTests.DividesSixByThree");
        // In per-session mode the counts follow the session just run: after CalculatorTests
        // reruns, Divide drops back to 0/3.
        shell.Run("rd set DotCoverModel.SolutionCoverageBrowser.StatisticsType ByUnitTestSession");
        Assert.Contains("Divide(int, int) (Method) 66%, 2/3", shell.Run("rd tree workspace1"));
        shell.Run("action 5286 Sample.Tests.CalculatorTests");
        Assert.Contains("Divide(int, int) (Method) 0%, 0/3", shell.Run("rd tree workspace1"));
        // With only AddsTwoNumbers selected, selection mode counts SubtractsWrongly as uncovered.
        shell.Run("rd set 'UnitTestModel.Sessions[CalculatorTests].Selection' Sample.Tests.CalculatorTests.AddsTwoNumbers");
        shell.Run("rd set DotCoverModel.SolutionCoverageBrowser.StatisticsType BySelectedTests");
        Assert.Contains("SubtractsWrongly() (Method) 0%, 0/1", shell.Run("rd tree workspace1"));

        // The next save dialog answers with this path. SaveData returns null on success and the
        // error text when writing fails.
        shell.Run("dialog save saved.dcvr");
        Assert.Equal("null", shell.Run("rd call DotCoverModel.SolutionCoverageBrowser.SaveData"));
        Assert.Contains("<CumulativeSnapshot>", File.ReadAllText(Path.Combine(shell.SampleFolder, "saved.dcvr")));
        shell.Run("dialog save missing/saved.dcvr");
        Assert.Contains("Could not find a part of the path", shell.Run("rd call DotCoverModel.SolutionCoverageBrowser.SaveData"));
        // A cancelled dialog also yields null.
        shell.Run("dialog cancel");
        Assert.Equal("null", shell.Run("rd call DotCoverModel.SolutionCoverageBrowser.SaveData"));
        Assert.Equal("null", shell.Run("rd call DotCoverModel.SolutionCoverageBrowser.DropData"));
        // After DropData the tree holds only an empty root.
        Assert.Equal("#0 Total (SolutionFolder) 0%, 0/0", shell.Run("rd tree workspace1"));
      }
    }

    [Fact]
    public void OperationsShowAsBackgroundTasksWarningsAsInfoAndErrorsAsErrorBalloons()
    {
      using (var shell = new TestShell())
      {
        shell.Run("open Sample.sln");
        // The snapshot path is taken before any run so that the file can be overwritten while the
        // solution is closed.
        var snapshot = shell.Run("call ISolutionCoverageDataLocationProvider.GetDirectory") + "/Snapshot/snapshot.utdcvr";
        shell.Run("start action 5286 Sample.Tests.CalculatorTests");
        // An aborted run still ends its background task and is reported as an INFO balloon, not an
        // error.
        shell.Run("abort");
        Assert.Contains("[background task] started: Coverage analysis - Unit Tests Coverage / CalculatorTests: Coverage analysis is in progress...", shell.Log);
        Assert.Contains("[background task] ended: Coverage analysis - Unit Tests Coverage / CalculatorTests: Coverage analysis is in progress...", shell.Log);
        Assert.Contains("[balloon] INFO Unit Tests Coverage: CalculatorTests: Coverage analysis was aborted", shell.Log);

        shell.Run("close");
        // Replacing the stored snapshot with junk makes the next run fail while reading it, which
        // shows as an ERROR balloon.
        File.WriteAllText(snapshot, "not a snapshot");
        shell.Run("open Sample.sln");
        shell.Run("action 5286 Sample.Tests.CalculatorTests.AddsTwoNumbers");
        Assert.Contains("[balloon] ERROR Unit Tests Coverage: AddsTwoNumbers: Failed to process coverage results. Cannot read the cumulative snapshot", shell.Log);
      }
    }

    [Fact]
    public void TheDotCoverOptionsPageShowsAndChangesItsSettingsAndInternalOnesInInternalMode()
    {
      using (var shell = new TestShell())
      {
        // InternalMode is static state, so the finally block resets it and later tests are
        // unaffected.
        JetBrains.Application.Environment.RunsProducts.ProductConfigurations.InternalMode = false;
        var page = shell.Run("options RiderDotCoverPageId");
        // Outside internal mode the page lists only the two check boxes.
        Assert.Equal("Options: dotCover\n  [x] Use preloaded Unit Test runners\n  [x] Use NGen images if supported", page);
        shell.Run("options set RiderDotCoverPageId 'Use preloaded Unit Test runners' false");
        Assert.Equal("GeneralSettingsKey.UsePreloadedCoverageTaskRunners = False", shell.Run("settings get GeneralSettingsKey.UsePreloadedCoverageTaskRunners"));

        JetBrains.Application.Environment.RunsProducts.ProductConfigurations.InternalMode = true;
        try
        {
          // An invalid log mask is echoed with its error; a valid mask produces no error.
          Assert.Contains("Core: 'bad mask!'  (Error: Incorrect log mask: bad mask!)", shell.Run("options set RiderDotCoverPageId Core: 'bad mask!'"));
          Assert.DoesNotContain("Error", shell.Run("options set RiderDotCoverPageId Core: 'Core.*;Pdb=Info'"));
          shell.Run("options set RiderDotCoverPageId 'Enable external storage logs' true");
        }
        finally
        {
          JetBrains.Application.Environment.RunsProducts.ProductConfigurations.InternalMode = false;
        }
        // The accepted mask and the storage-log choice reach the host at the next run, as the log
        // lines show.
        shell.Run("open Sample.sln");
        shell.Run("action 5286 Sample.Tests.CalculatorTests.AddsTwoNumbers");
        Assert.Contains("log masks Core [Core.*;Pdb=Info] PdbServer []", shell.Log);
        Assert.Contains("host started (debug mode off, log level Info", shell.Log);
      }
    }

    [Fact]
    public void RidersCoverIsOfferedOnWindowsOnly()
    {
      using (var shell = Covered(windows: false))
      {
        Assert.Contains("[launch] Cover is not available for Sample.Tests.CalculatorTests.AddsTwoNumbers: NotAvailable", shell.Log);
        Assert.DoesNotContain("Launch finished", shell.Log);
        // Setting the static platform flag lets the same action launch.
        JetBrains.Util.PlatformUtil.IsRunningUnderWindows = true;
        shell.Run("action 5286 Sample.Tests.CalculatorTests");
        Assert.Contains("Launch finished", shell.Log);
      }
    }

    [Fact]
    public void TheBuildStepGivesTheProductOnlyForItsOwnSubplatform()
    {
      // Given this subplatform's assemblies, exactly one product is described; given none, the
      // list is empty.
      var product = DotCoverRiderPluginProduct.ProductMetaDependency(new AllAssembliesOnSources(DotCoverRiderPluginProduct.ThisSubplatformName)).Single();
      Assert.Equal("dotCover/RiderPlugin", product.Name.ToString());
      Assert.Equal("DotCoverRider", product.Metadata.ProductInfo.ProductTechnicalName);
      Assert.Empty(DotCoverRiderPluginProduct.ProductMetaDependency(new AllAssembliesOnSources()));
    }
  }
}
