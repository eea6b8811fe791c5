/*
 * Merges filters from the filter settings manager and from a subclass's predefined sets into one
 * coverage filter set and one attribute filter set. A subclass fixes its scope, which limits which
 * stored scopes are read, and supplies the predefined filters. The predefined type comes from a
 * live application-wide setting bound to the constructor's lifetime, so each call sees its current
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Filtering;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Model
{
  public abstract class SettingsBasedFiltersProviderBase : IFiltersProvider
  {
    /// <summary>
    /// Source of the stored filter sets and of the list of available scopes.
    /// </summary>
    [NotNull] private readonly IFilterSettingsManager myFilterSettingsManager;
    [NotNull] protected readonly IProperty<PredefinedFiltersType> PredefinedFiltersType;

    protected abstract FilterScope FilterSettingsManagerScope { get; }

    /// <summary>
    /// Returning null means no predefined filters are merged.
    /// </summary>
    [CanBeNull] protected abstract CoverageFilterSet GetPredefinedCoverageFilters();
    [CanBeNull] protected abstract AttributeFilterSet GetPredefinedAttributeFilters();

    protected SettingsBasedFiltersProviderBase(
      [NotNull] Lifetime lifetime, [NotNull] ISettingsStore settingsStore, [NotNull] IFilterSettingsManager filterSettingsManager)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (settingsStore == null) throw new ArgumentNullException("settingsStore");
      myFilterSettingsManager = filterSettingsManager ?? throw new ArgumentNullException("filterSettingsManager");

      var contextBoundSettingsStoreLive = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      PredefinedFiltersType = contextBoundSettingsStoreLive.GetValueProperty<GeneralSettingsKey, PredefinedFiltersType>(
        lifetime, key => key.PredefinedFiltersType);
    }

    public CoverageFilterSet GetCoverageFilters()
    {
      var includeFilters = new List<CoverageFilter>();
      var excludeFilters = new List<CoverageFilter>();
      foreach (var scope in myFilterSettingsManager.GetAvailableScopes())
      {
        // Scopes above this provider's own are skipped by enum order. For example, a Solution
        // provider reads Global and Solution but not ContinuousTesting.
        if (scope > FilterSettingsManagerScope) continue;
        if (myFilterSettingsManager.TryGetCoverageFiltersForScope(scope, out var filters))
        {
          includeFilters.AddRange(filters.IncludeFilters);
          excludeFilters.AddRange(filters.ExcludeFilters);
        }
      }
      var predefinedCoverageFilterSet = GetPredefinedCoverageFilters();
      if (predefinedCoverageFilterSet != null)
      {
        // Predefined include filters are added only when the stored settings have no enabled
        // include filter; predefined exclude filters are always added.
        if (!includeFilters.Any(filter => filter.IsEnabled))
        {
          includeFilters.AddRange(predefinedCoverageFilterSet.IncludeFilters);
        }
        excludeFilters.AddRange(predefinedCoverageFilterSet.ExcludeFilters);
      }
      
      // If no enabled include filter remains, a default-constructed CoverageFilter is appended.
      // Disabled include filters stay in the list.
      if (!includeFilters.Any(filter => filter.IsEnabled))
      {
        includeFilters.Add(new CoverageFilter());
      }
      return new CoverageFilterSet(includeFilters, excludeFilters);
    }

    public AttributeFilterSet GetAttributeFilters()
    {
      // Attribute filters only exclude, so the stored and predefined sets are simply concatenated:
      // scopes in the order given, then the predefined set.
      var excludeFilters = new List<AttributeFilter>();
      foreach (var scope in myFilterSettingsManager.GetAvailableScopes())
      {
        if (scope > FilterSettingsManagerScope) continue;
        if (myFilterSettingsManager.TryGetAttributeFiltersForScope(scope, out var filters))
        {
          excludeFilters.AddRange(filters.ExcludeFilters);
        }
      }
      var predefinedAttributeFilterSet = GetPredefinedAttributeFilters();
      if (predefinedAttributeFilterSet != null)
      {
        excludeFilters.AddRange(predefinedAttributeFilterSet.ExcludeFilters);
      }
      return new AttributeFilterSet(excludeFilters);
    }
  }
}
