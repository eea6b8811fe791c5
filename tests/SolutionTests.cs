/*
 * Checks solution-level components through TestShell: the state tracker's open and close signals,
 * shared and personal settings and their files, solution-scope filters, predefined filter types,
 * continuous-testing filters, and assembly names and structure events after edits to the
 * solution's files. Most tests use Open for a shell with Sample.sln loaded. Some tests rewrite
 * Sample.sln directly and then reload, using TestsProject as the exact text to remove or alter.
 */
using System.IO;
using Xunit;

namespace Tests
{
  public class SolutionTests
  {
    /// <summary>
    /// The Calculator.Tests entry exactly as it appears in Sample.sln, with "\n" line ends; Replace
    /// has an effect only if the file holds this text unchanged.
    /// </summary>
    private const string TestsProject =
      "Project(\"{9A19103F-16F7-4668-BE54-9A1E7A4F7556}\") = \"Calculator.Tests\", \"Calculator.Tests\\Calculator.Tests.csproj\", \"{8A9B0C1D-2E3F-4A5B-9C6D-7E8F9A0B1C2D}\"\nEndProject\n";

    private static TestShell Open()
    {
      var shell = new TestShell();
      shell.Run("open Sample.sln");
      return shell;
    }

    [Fact]
    public void OpeningAndClosingASolutionFollowsItsComponents()
    {
      using (var shell = new TestShell())
      {
        // The signals are watched before opening so that the open itself is logged.
        shell.Run("watch ISolutionStateTracker.AfterSolutionContainerCreated");
        shell.Run("watch ISolutionStateTracker.AfterSolutionOpened");
        shell.Run("watch ISolutionStateTracker.BeforeSolutionClosed");
        shell.Run("open Sample.sln");
        Assert.StartsWith("{Name=Sample,", shell.Run("call ISolutionStateTracker.Solution"));
        // The Solution scope is offered only while a solution is open.
        Assert.Equal("[Global, Solution]", shell.Run("call IFilterSettingsManager.GetAvailableScopes"));

        shell.Run("close");
        Assert.Equal("null", shell.Run("call ISolutionStateTracker.Solution"));
        Assert.Equal("[Global]", shell.Run("call IFilterSettingsManager.GetAvailableScopes"));
        // With no solution open, asking for solution filters throws ArgumentException.
        Assert.Throws<System.ArgumentException>(() => shell.Run("call ISolutionFiltersProvider.GetCoverageFilters"));
        var log = shell.Log;
        var created = log.IndexOf("AfterSolutionContainerCreated {Name=Sample");
        var opened = log.IndexOf("AfterSolutionOpened {Name=Sample");
        // IndexOf returns -1 when text is missing, so this fails if any of the three signals is
        // absent or they were logged out of order.
        Assert.True(created >= 0 && created < opened && opened < log.IndexOf("BeforeSolutionClosed {Name=Sample"));
      }
    }

    [Fact]
    public void SolutionSettingsAreKeptInTheSolutionsFilesAndWinOverGlobalOnes()
    {
      using (var shell = Open())
      {
        shell.Run("settings set GeneralSettingsKey.HideAutoProperties true solution");
        shell.Run("call IPersonalSolutionSettingsProvider.SetValue GeneralSettingsKey.WorkspaceHostInitializationTimeout 45000");
        shell.Run("settings set GeneralSettingsKey.WorkspaceHostInitializationTimeout 30000 global");
        Assert.Contains("GeneralSettingsKey.HideAutoProperties", File.ReadAllText(Path.Combine(shell.SampleFolder, "Sample.sln.DotSettings")));
        // Shared solution values go to Sample.sln.DotSettings, personal ones to the .user file
        // beside it.
        Assert.Contains("45000", File.ReadAllText(Path.Combine(shell.SampleFolder, "Sample.sln.DotSettings.user")));

        shell.Run("restart");
        shell.Run("open Sample.sln");
        Assert.Equal("True", shell.Run("call ISharedSolutionSettingsProvider.GetValue GeneralSettingsKey.HideAutoProperties"));
        // The shared provider reads 45000, the value written to the personal layer, not the later
        // global 30000.
        Assert.Equal("45000", shell.Run("call ISharedSolutionSettingsProvider.GetValue GeneralSettingsKey.WorkspaceHostInitializationTimeout"));
        // The solution-level write left the global value unchanged.
        Assert.Equal("GeneralSettingsKey.HideAutoProperties = False", shell.Run("settings get GeneralSettingsKey.HideAutoProperties global"));

        shell.Run("call ISharedSolutionSettingsProvider.SetValue GeneralSettingsKey.UseNGenImages false");
        // A write through the shared provider shows in the solution scope.
        Assert.Equal("GeneralSettingsKey.UseNGenImages = False", shell.Run("settings get GeneralSettingsKey.UseNGenImages solution"));
      }
    }

    [Fact]
    public void SolutionLayerFiltersAreTheSolutionScopeUntilClosed()
    {
      using (var shell = Open())
      {
        shell.Run("watch IFilterSettingsManager.FiltersChanged");
        shell.Run("settings set GlobalFilterSettingsManagerSettings.CoverageFilterXml @filters.xml solution");
        Assert.Contains("[signal] IFilterSettingsManager.FiltersChanged", shell.Log);
        Assert.Contains("ModuleMask=Sample.Calculator", shell.Run("call IFilterSettingsManager.TryGetCoverageFiltersForScope Solution"));
        // Setting the filter XML on the solution layer raises FiltersChanged and fills the
        // Solution scope only; Global still reports False.
        Assert.StartsWith("False", shell.Run("call IFilterSettingsManager.TryGetCoverageFiltersForScope Global"));

        shell.Run("close");
        // Closing the solution removes its scope, so its filters are no longer found.
        Assert.StartsWith("False", shell.Run("call IFilterSettingsManager.TryGetCoverageFiltersForScope Solution"));
      }
    }

    [Fact]
    public void EffectiveSolutionFiltersFollowThePredefinedType()
    {
      using (var shell = Open())
      {
        // By default every solution assembly is included by its own module mask, in solution
        // order.
        Assert.StartsWith("{IncludeFilters=[{ModuleMask=Sample.Calculator, ModuleVersionMask=*, ClassMask=*, FunctionMask=*, IsEnabled=True}, {ModuleMask=Calculator.Tests,",
          shell.Run("call ISolutionFiltersProvider.GetCoverageFilters"));
        Assert.DoesNotContain("CompilerGeneratedAttribute", shell.Run("call ISolutionFiltersProvider.GetAttributeFilters"));

        shell.Run("settings set GeneralSettingsKey.PredefinedFiltersType ExcludeSystemAndDotCover");
        var filters = shell.Run("call ISolutionFiltersProvider.GetCoverageFilters");
        // This type includes every module and excludes system modules such as mscorlib, and it
        // adds CompilerGeneratedAttribute to the attribute filters.
        Assert.StartsWith("{IncludeFilters=[{ModuleMask=*,", filters);
        Assert.Contains("ModuleMask=mscorlib", filters);
        Assert.Contains("CompilerGeneratedAttribute", shell.Run("call ISolutionFiltersProvider.GetAttributeFilters"));

        shell.Run("settings set GeneralSettingsKey.PredefinedFiltersType None");
        // With None, a single include-everything mask remains and nothing is excluded.
        Assert.Equal("{IncludeFilters=[{ModuleMask=*, ModuleVersionMask=*, ClassMask=*, FunctionMask=*, IsEnabled=True}], ExcludeFilters=[]}",
          shell.Run("call ISolutionFiltersProvider.GetCoverageFilters"));
      }
    }

    [Fact]
    public void ContinuousTestingCoversEverySolutionAssemblyWhateverThePredefinedType()
    {
      using (var shell = Open())
      {
        shell.Run("settings set GeneralSettingsKey.PredefinedFiltersType None");
        var filters = shell.Run("call IContinuousTestingFiltersProvider.GetCoverageFilters");
        Assert.Contains("ModuleMask=Sample.Calculator", filters);
        Assert.Contains("ModuleMask=Calculator.Tests", filters);
        // Continuous testing ignores None and still lists the solution's own modules instead of an
        // include-everything mask.
        Assert.DoesNotContain("ModuleMask=*,", filters);
      }
    }

    [Fact]
    public void AssemblyNamesFollowEditsOfTheSolutionsFiles()
    {
      using (var shell = Open())
      {
        // Names follow the project order in the solution.
        Assert.Equal("[Sample.Calculator, Calculator.Tests, Calculator.MsTests]", shell.Run("call ISolutionAssemblyNamesTracker.AssemblyNames"));
        shell.Run("watch ISolutionAssemblyNamesTracker.AssemblyNamesChanged");
        shell.Run("watch ISolutionFiltersProvider.FiltersChanged");
        // The edit rewrites the project's assembly name; reload picks it up and raises both the
        // names signal and the filters signal.
        shell.Run("edit Calculator/Calculator.csproj Sample.Calculator Sample.Arithmetic");
        shell.Run("reload");
        Assert.Equal("[Sample.Arithmetic, Calculator.Tests, Calculator.MsTests]", shell.Run("call ISolutionAssemblyNamesTracker.AssemblyNames"));
        Assert.Contains("[signal] ISolutionAssemblyNamesTracker.AssemblyNamesChanged", shell.Log);
        Assert.Contains("[signal] ISolutionFiltersProvider.FiltersChanged", shell.Log);

        var sln = Path.Combine(shell.SampleFolder, "Sample.sln");
        File.WriteAllText(sln, File.ReadAllText(sln).Replace(TestsProject, ""));
        shell.Run("reload");
        // Removing the Calculator.Tests entry from Sample.sln drops its assembly name.
        Assert.Equal("[Sample.Arithmetic, Calculator.MsTests]", shell.Run("call ISolutionAssemblyNamesTracker.AssemblyNames"));
      }
    }

    [Fact]
    public void StructureProviderReportsAddedRemovedAndChangedProjects()
    {
      using (var shell = Open())
      {
        shell.Run("watch ISolutionStructureProvider.ProjectNodeChanged");
        shell.Run("watch ISolutionStructureProvider.ProjectNodeRemoved");
        shell.Run("watch ISolutionStructureProvider.SolutionFolderNodeChanged");
        var sln = Path.Combine(shell.SampleFolder, "Sample.sln");
        var text = File.ReadAllText(sln);
        // Changes the first part of the tests project's GUID and renames the solution folder from
        // tests to checks.
        File.WriteAllText(sln, text.Replace(TestsProject, TestsProject.Replace("8A9B0C1D", "11111111")).Replace("= \"tests\", \"tests\"", "= \"checks\", \"checks\""));
        shell.Run("reload");

        var log = shell.Log;
        // A new GUID is a different project: the old id is reported removed and the new id
        // changed.
        Assert.Contains("[signal] ISolutionStructureProvider.ProjectNodeRemoved {8A9B0C1D-2E3F-4A5B-9C6D-7E8F9A0B1C2D}", log);
        Assert.Contains("ProjectNodeChanged {Id={11111111-2E3F-4A5B-9C6D-7E8F9A0B1C2D}, Node={ParentId=null, Id={11111111-2E3F-4A5B-9C6D-7E8F9A0B1C2D}, Name=Calculator.Tests, AssemblyName=Calculator.Tests", log);
        Assert.Contains("SolutionFolderNodeChanged {Id={0C1D2E3F-4A5B-4C6D-8E7F-9A0B1C2D3E4F}, Node={ParentId=null, Id={0C1D2E3F-4A5B-4C6D-8E7F-9A0B1C2D3E4F}, Name=checks}", log);
        // The Calculator project was not touched, so no change event names it.
        Assert.DoesNotContain("Name=Calculator,", log);
      }
    }
  }
}
