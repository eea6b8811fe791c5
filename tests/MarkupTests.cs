/*
 * Checks the coverage markup shown in an open source file after coverage runs. Markup renders each
 * highlighter on one line as a line range, name, tooltip key and shape. The tests compare that
 * text whole, which pins both the order and the count of highlighters. The scenarios are the
 * default display, a new snapshot with highlighting off, the mapping root handed to the snapshot,
 * faded markers after edits and builds, and the options page's display modes.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
  public class MarkupTests
  {
    /// <summary>
    /// Covers a test that calls Add before opening the file, so the open document already has
    /// coverage to show.
    /// </summary>
    private static TestShell CoveredAndOpen()
    {
      var shell = new TestShell();
      shell.Run("open Sample.sln");
      shell.Run("action 5286 Sample.Tests.CalculatorTests.AddsTwoNumbers");
      shell.Run("doc open Calculator/Calculator.cs");
      return shell;
    }

    /// <summary>The markup without the highlighters' ids, which each update renews.</summary>
    private static string Markup(TestShell shell) => Regex.Replace(shell.Run("rd markup Calculator/Calculator.cs"), "#[0-9]+ ", "").Replace("\r", "");

    [Fact]
    public void CoveredAndUncoveredLinesGetMarkersWithTheirTooltipsAndCoveringTests()
    {
      using (var shell = CoveredAndOpen())
      {
        Assert.Equal("lines 5-5 dotCover Code Marker (Covered by Successful Tests) RECTANGLE\n" +
          "lines 9-9 dotCover Code Marker (Uncovered) RECTANGLE\n" +
          "lines 10-10 dotCover Code Marker (Uncovered) RECTANGLE", Markup(shell));
        Assert.Contains("<b>1</b> test<b> passed</b>", shell.Run("rd tooltip Calculator/Calculator.cs 5"));
        Assert.Equal("Statement uncovered by tests", shell.Run("rd tooltip Calculator/Calculator.cs 10"));
        Assert.Contains("Presentation=CalculatorTests.AddsTwoNumbers, SessionName=AddsTwoNumbers, Status=SUCCESS", shell.Run("rd tests Calculator/Calculator.cs 5"));
      }
    }

    [Fact]
    public void ANewSnapshotFollowsTheHighlightingDefaultAndACrlfFileKeepsItsNormalMarkers()
    {
      using (var shell = new TestShell())
      {
        shell.Write("Calculator/Calculator.cs", "namespace Sample\r\n{\r\n  public class Calculator\r\n  {\r\n    public int Add(int a, int b) => a + b;\r\n\r\n" +
          "    public int Divide(int a, int b)\r\n    {\r\n      if (b == 0) throw new System.DivideByZeroException();\r\n      return a / b;\r\n    }\r\n  }\r\n}\r\n");
        // The default must be set before the solution opens so that the snapshot created by the
        // first run takes it up.
        shell.Run("settings set HighlightingSettings.HighlightingEnabledByDefault false");
        shell.Run("open Sample.sln");
        // No workspace value exists until the first coverage run creates one.
        Assert.EndsWith("Value=null}", shell.Run("call IActiveWorkspaceTracker.ActiveWorkspace"));
        shell.Run("action 5286 Sample.Tests.CalculatorTests.AddsTwoNumbers");
        Assert.Contains("Value={Values=", shell.Run("call IActiveWorkspaceTracker.ActiveWorkspace"));
        shell.Run("doc open Calculator/Calculator.cs");
        Assert.EndsWith("Value=False}", shell.Run("call IGlobalHighlightingState.HighlightingEnabled"));
        Assert.Equal("", Markup(shell));

        // Turning the snapshot's own flag on brings back the same markers as in the default case.
        shell.Run("rd set DotCoverModel.Workspaces[workspace1].Snapshot.Configuration.HighlightingEnabled true");
        Assert.Equal("lines 5-5 dotCover Code Marker (Covered by Successful Tests) RECTANGLE\n" +
          "lines 9-9 dotCover Code Marker (Uncovered) RECTANGLE\n" +
          "lines 10-10 dotCover Code Marker (Uncovered) RECTANGLE", Markup(shell));
      }
    }

    /// <summary>
    /// Takes the most recent mapping-root line, since each change of the setting logs a new one.
    /// </summary>
    private static string LastRoot(TestShell shell) => shell.Log.Split('\n').Last(line => line.Contains("path mapping root")).Trim();

    [Fact]
    public void TheSolutionsSourceRootIsHandedToTheSnapshotWhileFilesMappingIsOn()
    {
      using (var shell = CoveredAndOpen())
      {
        var root = "[workspace] path mapping root: " + System.IO.Path.Combine(shell.SampleFolder, "Calculator");
        Assert.Contains(root, shell.Log);
        shell.Run("settings set GeneralSettingsKey.EnableSnapshotFilesMapping false");
        Assert.Equal("[workspace] path mapping root: none", LastRoot(shell));
        shell.Run("settings set GeneralSettingsKey.EnableSnapshotFilesMapping true");
        Assert.Equal(root, LastRoot(shell));
      }
    }

    [Fact]
    public void AnEditedStatementsMarkerFadesUntilItIsCoveredAgain()
    {
      using (var shell = CoveredAndOpen())
      {
        shell.Run("doc replace Calculator/Calculator.cs 'a + b' 'a - b'");
        shell.Run("doc type Calculator/Calculator.cs 6 1 '    public int Zero() => 0;'");
        Assert.Equal("lines 5-5 dotCover Code Marker (Covered by Successful Tests) RECTANGLE faded\n" +
          "lines 6-6 dotCover Code Marker (Uncovered) RECTANGLE faded\n" +
          "lines 9-9 dotCover Code Marker (Uncovered) RECTANGLE\n" +
          "lines 10-10 dotCover Code Marker (Uncovered) RECTANGLE", Markup(shell));
        Assert.StartsWith("Code has been changed since the last coverage analysis.", shell.Run("rd tooltip Calculator/Calculator.cs 5"));

        // a failed build writes no assembly: the method doesn't count as changed, nor once it is put back and built again
        shell.Run("doc replace Calculator/Calculator.cs 'a - b' 'a -'");
        shell.Run("doc save Calculator/Calculator.cs");
        shell.Run("build");
        Assert.StartsWith("Code has been changed since the last coverage analysis.", shell.Run("rd tooltip Calculator/Calculator.cs 5"));
        // Restoring the original text and building brings back the plain covered tooltip.
        shell.Run("doc replace Calculator/Calculator.cs 'a -' 'a + b'");
        shell.Run("doc save Calculator/Calculator.cs");
        shell.Run("build");
        Assert.StartsWith("Statement covered by tests", shell.Run("rd tooltip Calculator/Calculator.cs 5"));
        shell.Run("doc replace Calculator/Calculator.cs 'a + b' 'a - b'");

        // built, the changed method keeps its previous coverage, faded, until it is covered again
        shell.Run("doc save Calculator/Calculator.cs");
        shell.Run("build");
        Assert.StartsWith("lines 5-5 dotCover Code Marker (Covered by Successful Tests) RECTANGLE faded\n", Markup(shell));
        Assert.StartsWith("Method has been changed since the last coverage analysis.<br/> <br/><b>Previous state: </b>Statement covered by tests",
          shell.Run("rd tooltip Calculator/Calculator.cs 5"));
        // Rerunning the test covers the changed Add again; the test now fails, so the marker
        // reports failed tests and is no longer faded.
        shell.Run("action 5286 Sample.Tests.CalculatorTests.AddsTwoNumbers");
        Assert.StartsWith("lines 5-5 dotCover Code Marker (Covered by Failed Tests) RECTANGLE\nlines 6-6 dotCover Code Marker (Uncovered) RECTANGLE\n", Markup(shell));
      }
    }

    [Fact]
    public void TheHighlightingModeAndTheSnapshotsHighlightingDecideWhatIsShown()
    {
      using (var shell = CoveredAndOpen())
      {
        shell.Run("options set RiderDotCoverHighlightingPageId 'Highlight code coverage using:' 'Line background'");
        Assert.Equal("lines 5-5 dotCover Code Highlighter (Covered by Successful Tests)\n" +
          "lines 9-9 dotCover Code Highlighter (Uncovered)\nlines 9-9 dotCover Code Highlighter (Uncovered)\n" +
          "lines 10-10 dotCover Code Highlighter (Uncovered)", Markup(shell));
        shell.Run("options set RiderDotCoverHighlightingPageId 'Highlight code coverage using:' 'Markers in the left gutter'");
        // the check boxes redraw the markers at once
        shell.Run("options set RiderDotCoverHighlightingPageId 'Use shaped markers (colorblind mode)' true");
        // Shaped markers give uncovered lines a triangle while the covered line keeps its
        // rectangle.
        Assert.StartsWith("lines 5-5 dotCover Code Marker (Covered by Successful Tests) RECTANGLE\nlines 9-9 dotCover Code Marker (Uncovered) TRIANGLE", Markup(shell));
        shell.Run("options set RiderDotCoverHighlightingPageId 'Use highlighting to show unit test results' false");
        // Without test-result highlighting, the covered marker loses its success or failure label.
        Assert.StartsWith("lines 5-5 dotCover Code Marker (Covered) RECTANGLE", Markup(shell));

        // The snapshot's flag overrides the page settings and removes all markup.
        shell.Run("rd set DotCoverModel.Workspaces[workspace1].Snapshot.Configuration.HighlightingEnabled false");
        Assert.Equal("", Markup(shell));
      }
    }
  }
}
