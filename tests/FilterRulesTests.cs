/*
 * Exercises the coverage and attribute filter handling. It covers the XML serializers for both
 * filter sets and the providers that merge filter sets from several scopes with default filters.
 * Round trips of coverage filters are compared through the shell console's formatter, which gives
 * them a stable text form. Two small in-memory implementations feed the providers. ScopedFilters
 * serves coverage filters from a dictionary keyed by scope and has no attribute filters.
 * OneAssembly reports a single assembly name.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.DataFlow;
using JetBrains.Application.Settings;
using JetBrains.dotCover.Core.Filtering.Model;
using JetBrains.dotCover.Ide.Core.Filtering.Model;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Model;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Util.Reflection;
using Xunit;

namespace Tests
{
  public class FilterRulesTests
  {
    [Fact]
    public void CoverageFiltersSurviveXmlBothWaysAndMissingMasksMeanAny()
    {
      // The include filter sets all four masks and is disabled; the exclude filter uses the
      // four-argument constructor.
      var filters = new CoverageFilterSet(
        new[] { new CoverageFilter("Sample.*", "1.*", "Sample.Calculator", "Add", false) },
        new[] { new CoverageFilter("*", "*", "*.Generated*", "*") });
      var xml = TypeConverterUtil.ToStringThruXml(element => CoverageFilterSetXmlSerializer.WriteToXml(filters, element), "data");
      var read = TypeConverterUtil.FromStringThruXml(xml, CoverageFilterSetXmlSerializer.ReadFromXml);
      // Coverage filter sets are compared through their formatted text rather than through Equals.
      Assert.Equal(IdeShell.ShellConsole.Format(filters), IdeShell.ShellConsole.Format(read));

      // Only ClassMask is given and IsEnabled is not a boolean. As the asserted text shows, the
      // other masks read as * and the filter reads as enabled.
      var sparse = TypeConverterUtil.FromStringThruXml("<data><ExcludeFilters><Filter ClassMask=\"A\" IsEnabled=\"maybe\" /></ExcludeFilters></data>",
        CoverageFilterSetXmlSerializer.ReadFromXml);
      // A missing IncludeFilters element reads as an empty list rather than null.
      Assert.Empty(sparse.IncludeFilters);
      Assert.Equal("[{ModuleMask=*, ModuleVersionMask=*, ClassMask=A, FunctionMask=*, IsEnabled=True}]", IdeShell.ShellConsole.Format(sparse.ExcludeFilters));
    }

    [Fact]
    public void AttributeFiltersSurviveXmlBothWaysAndTheOldModuleMaskIsIgnored()
    {
      var filters = new AttributeFilterSet(new[] { new AttributeFilter("A.B", false), new AttributeFilter("C.*") });
      var xml = TypeConverterUtil.ToStringThruXml(element => AttributeFilterSetXmlSerializer.WriteToXml(filters, element), "data");
      // Attribute filter sets are compared directly with Equals after the round trip.
      Assert.Equal(filters, TypeConverterUtil.FromStringThruXml(xml, AttributeFilterSetXmlSerializer.ReadFromXml));

      // AssemblyOrModule is dropped and the entry with no ClassMask is skipped, so only Kept and
      // ** remain, in document order.
      var old = TypeConverterUtil.FromStringThruXml(
        "<data><AttributeFilter ClassMask=\"Kept\" AssemblyOrModule=\"Lib\" /><AttributeFilter AssemblyOrModule=\"Lib\" />" +
        "<AttributeFilter ClassMask=\"**\" AssemblyOrModule=\"*\" /></data>", AttributeFilterSetXmlSerializer.ReadFromXml);
      Assert.Equal(new[] { "Kept", "**" }, old.ExcludeFilters.Select(filter => filter.ClassMask));
    }

    [Fact]
    public void ProviderTakesScopesUpToItsOwnAndIncludesEverythingWhenNoEnabledIncludeIsLeft()
    {
      using (var shell = new TestShell())
      {
        var manager = new ScopedFilters();
        var provider = new GlobalFiltersProvider(new LifetimeDefinition().Lifetime,
          shell.Console.Shell.Components.GetComponent<ISettingsStore>(), manager, new DefaultFiltersProvider(new JetBrains.dotCover.Core.Filtering.Model.Interface.ExtensionPoints.IDefaultCoverageFiltersProvider[0]));

        // The only global include is disabled. The Solution entry is set to show that the global
        // provider leaves it out, since Other never appears.
        manager.Filters[FilterScope.Global] = new CoverageFilterSet(new[] { new CoverageFilter("Mine", "*", "*", "*", false) }, new CoverageFilter[0]);
        manager.Filters[FilterScope.Solution] = new CoverageFilterSet(new[] { new CoverageFilter("Other", "*", "*", "*") }, new CoverageFilter[0]);
        var filters = provider.GetCoverageFilters();
        // With no enabled include left, the provider appends a catch-all * include. The excludes
        // come from the predefined defaults, which include mscorlib.
        Assert.Equal(new[] { "Mine", "*" }, filters.IncludeFilters.Select(filter => filter.ModuleMask));
        Assert.Contains(filters.ExcludeFilters, filter => filter.ModuleMask == "mscorlib");

        manager.Filters[FilterScope.Global] = new CoverageFilterSet(new[] { new CoverageFilter("Mine", "*", "*", "*") }, new CoverageFilter[0]);
        // Once an enabled include exists, no catch-all is appended.
        Assert.Equal(new[] { "Mine" }, provider.GetCoverageFilters().IncludeFilters.Select(filter => filter.ModuleMask));
      }
    }

    /// <summary>
    /// Answers coverage filter lookups from the public Filters dictionary and reports its keys as
    /// the available scopes. It ignores all writes and never has attribute filters.
    /// </summary>
    private class ScopedFilters : IFilterSettingsManager
    {
      public readonly Dictionary<FilterScope, CoverageFilterSet> Filters = new Dictionary<FilterScope, CoverageFilterSet>();

      public IEnumerable<FilterScope> GetAvailableScopes() => Filters.Keys;
      public bool TryGetCoverageFiltersForScope(FilterScope scope, out CoverageFilterSet filters) => Filters.TryGetValue(scope, out filters);
      public void SetCoverageFiltersForScope(FilterScope scope, CoverageFilterSet filters) { }
      public bool TryGetAttributeFiltersForScope(FilterScope scope, out AttributeFilterSet filters) { filters = null; return false; }
      public void SetAttributeFiltersForScope(FilterScope scope, AttributeFilterSet filters) { }
      public ISimpleSignal FiltersChanged { get; } = new SimpleSignal(new LifetimeDefinition().Lifetime, "FiltersChanged");
    }

    /// <summary>
    /// Reports the single fixed assembly name Lib to providers that build their includes from the
    /// solution's assemblies.
    /// </summary>
    private class OneAssembly : ISolutionAssemblyNamesTracker
    {
      public IEnumerable<string> AssemblyNames => new[] { "Lib" };
      public ISimpleSignal AssemblyNamesChanged { get; } = new SimpleSignal(new LifetimeDefinition().Lifetime, "AssemblyNamesChanged");
    }

    [Fact]
    public void SolutionAndContinuousTestingProvidersTakeTheScopesUpToTheirOwn()
    {
      using (var shell = new TestShell())
      {
        var manager = new ScopedFilters();
        // Each scope gets one exclude whose class mask names that scope, so a result shows which
        // scopes a provider merged and in what order.
        foreach (var scope in new[] { FilterScope.Global, FilterScope.Solution, FilterScope.ContinuousTesting })
          manager.Filters[scope] = new CoverageFilterSet(new CoverageFilter[0], new[] { new CoverageFilter("*", "*", scope + ".*", "*") });
        var lifetime = new LifetimeDefinition().Lifetime;
        var store = shell.Console.Shell.Components.GetComponent<ISettingsStore>();

        var solution = new SolutionFiltersProvider(lifetime, store, manager, new DefaultFiltersProvider(new JetBrains.dotCover.Core.Filtering.Model.Interface.ExtensionPoints.IDefaultCoverageFiltersProvider[0]), new OneAssembly()).GetCoverageFilters();
        // The solution provider merges Global then Solution and leaves out ContinuousTesting. It
        // builds its only include from the tracker's single assembly.
        Assert.Equal(new[] { "Global.*", "Solution.*" }, solution.ExcludeFilters.Select(filter => filter.ClassMask));
        Assert.Equal(new[] { "Lib" }, solution.IncludeFilters.Select(filter => filter.ModuleMask));

        var continuous = new ContinuousTestingFiltersProvider(lifetime, store, manager, new OneAssembly());
        // The continuous testing provider merges all three scopes. Because no scope has attribute
        // filters, its attribute excludes are empty.
        Assert.Equal(new[] { "Global.*", "Solution.*", "ContinuousTesting.*" }, continuous.GetCoverageFilters().ExcludeFilters.Select(filter => filter.ClassMask));
        Assert.Empty(continuous.GetAttributeFilters().ExcludeFilters);
      }
    }
  }
}
