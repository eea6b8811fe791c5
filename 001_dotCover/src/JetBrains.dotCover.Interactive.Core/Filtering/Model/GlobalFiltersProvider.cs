/*
 * Supplies the filters for the Global scope. The base class merges the filters stored for that
 * scope with predefined ones, which this class picks according to the PredefinedFiltersType
 * setting.
 */
using System;

using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Filtering;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Model
{
  [ShellComponent]
  internal class GlobalFiltersProvider : SettingsBasedFiltersProviderBase, IGlobalFiltersProvider
  {
    /// <summary>
    /// Source of the default coverage and attribute filters, used for both predefined kinds.
    /// </summary>
    [NotNull] private readonly IDefaultFiltersProvider myDefaultFiltersProvider;

    public GlobalFiltersProvider(
      [NotNull] Lifetime lifetime, [NotNull] ISettingsStore settingsStore, [NotNull] IFilterSettingsManager filterSettingsManager, [NotNull] IDefaultFiltersProvider defaultFiltersProvider)
      : base(lifetime, settingsStore, filterSettingsManager)
    {
      if (defaultFiltersProvider == null) throw new ArgumentNullException("defaultFiltersProvider");
      myDefaultFiltersProvider = defaultFiltersProvider;
    }

    /// <summary>
    /// Global is the lowest scope, so the base collects stored filters from Global only and ignores
    /// Solution and ContinuousTesting settings.
    /// </summary>
    protected override FilterScope FilterSettingsManagerScope => FilterScope.Global;

    protected override CoverageFilterSet GetPredefinedCoverageFilters()
    {
      // Both predefined kinds return the same default filters. None, or any other value, returns
      // null, which the base treats as having no predefined filters.
      switch (PredefinedFiltersType.Value)
      {
        case Filtering.Model.Interface.PredefinedFiltersType.ExcludeSystemAndDotCover:
        case Filtering.Model.Interface.PredefinedFiltersType.IncludeSolution:
        {
          return myDefaultFiltersProvider.GetCoverageFilters();
        }
        default:
          return null;
      }
    }

    protected override AttributeFilterSet GetPredefinedAttributeFilters()
    {
      // Mirrors GetPredefinedCoverageFilters for attribute exclude filters.
      switch (PredefinedFiltersType.Value)
      {
        case Filtering.Model.Interface.PredefinedFiltersType.ExcludeSystemAndDotCover:
        case Filtering.Model.Interface.PredefinedFiltersType.IncludeSolution:
        {
          return myDefaultFiltersProvider.GetAttributeFilters();
        }
        default:
          return null;
      }
    }
  }
}
