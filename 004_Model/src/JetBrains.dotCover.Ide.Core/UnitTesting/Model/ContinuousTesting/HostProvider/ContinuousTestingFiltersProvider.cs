/*
 * Provides coverage filters for continuous testing. It builds on the settings-based filter
 * provider with the ContinuousTesting scope. Its predefined include filters cover every assembly
 * name the solution tracker reports, with no predefined excludes and no predefined attribute
 * filters. It exposes FiltersChanged, which re-raises the filter settings manager's change signal
 * for as long as the provider's lifetime lasts.
 */
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Model;
using JetBrains.dotCover.Ide.Core.Filtering.Model;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider
{
  [SolutionComponent]
  internal class ContinuousTestingFiltersProvider :
    SettingsBasedFiltersProviderBase,
    IContinuousTestingFiltersProvider
  {
    [NotNull] private readonly ISolutionAssemblyNamesTracker mySolutionAssemblyNamesTracker;

    public ContinuousTestingFiltersProvider(
      [NotNull] Lifetime lifetime,
      [NotNull] ISettingsStore settingsStore,
      [NotNull] IFilterSettingsManager filterSettingsManager,
      [NotNull] ISolutionAssemblyNamesTracker solutionAssemblyNamesTracker)
      : base(lifetime, settingsStore, filterSettingsManager)
    {
      mySolutionAssemblyNamesTracker = solutionAssemblyNamesTracker;

      FiltersChanged = new SimpleSignal(lifetime, nameof(ContinuousTestingFiltersProvider) + "." + nameof(FiltersChanged));
      // Each firing of the manager's signal is forwarded to this provider's own signal until the
      // lifetime ends.
      filterSettingsManager.FiltersChanged.FlowInto(lifetime, FiltersChanged);
    }

    protected override FilterScope FilterSettingsManagerScope => FilterScope.ContinuousTesting;

    protected override CoverageFilterSet GetPredefinedCoverageFilters()
    {
      // Each tracked assembly name becomes one include filter with a wildcard in its other three
      // parts. If the tracker holds no names, the include list is empty.
      var includeFilters = mySolutionAssemblyNamesTracker.AssemblyNames
        .Select(name => new CoverageFilter(name, "*", "*", "*"))
        .ToList();

      return new CoverageFilterSet(includeFilters, EmptyList<CoverageFilter>.Instance);
    }

    protected override AttributeFilterSet GetPredefinedAttributeFilters()
    {
      // Null means this provider adds no predefined attribute filters.
      return null;
    }

    public ISimpleSignal FiltersChanged { get; }
  }
}
