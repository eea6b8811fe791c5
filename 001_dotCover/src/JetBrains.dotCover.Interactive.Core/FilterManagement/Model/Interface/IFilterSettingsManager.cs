/*
 * Reads and writes coverage and attribute filter sets per scope and exposes FiltersChanged as a
 * signal. Callers skip a scope when its Try getter returns false.
 */
using System.Collections.Generic;

using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace.Contract.Filtering;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface
{
  public interface IFilterSettingsManager
  {
    IEnumerable<FilterScope> GetAvailableScopes();

    bool TryGetCoverageFiltersForScope(FilterScope scope, out CoverageFilterSet filters);
    void SetCoverageFiltersForScope(FilterScope scope, CoverageFilterSet filters);
    bool TryGetAttributeFiltersForScope(FilterScope scope, out AttributeFilterSet filters);
    void SetAttributeFiltersForScope(FilterScope scope, AttributeFilterSet filters);

    ISimpleSignal FiltersChanged { get; }
  }
}
