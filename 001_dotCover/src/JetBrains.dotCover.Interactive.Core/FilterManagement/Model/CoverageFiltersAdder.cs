/*
 * Turns selected coverage tree nodes into exclude filters and merges them into the filter set of
 * the last scope the settings manager reports. The factory decides whether the nodes can be
 * excluded and builds the filters. CreateFilterSet merges them with any filters already stored,
 * leaving the include filters as they are, and the merged set is written back with
 * SetCoverageFiltersForScope.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Util;
using System;
using System.Linq;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model
{
	[SnapshotClientModelComponent]
	class CoverageFiltersAdder : ICoverageFiltersAdder
	{
		private readonly IFilterSettingsManager myFilterSettingsManager;
		private readonly ICoverageFiltersFactory myFiltersFactory;

		public CoverageFiltersAdder(
			[NotNull] IFilterSettingsManager filterSettingsManager,
			[NotNull] ICoverageFiltersFactory filtersFactory)
		{
			if (filterSettingsManager == null)
				throw new ArgumentNullException("filterSettingsManager");
			if (filtersFactory == null)
				throw new ArgumentNullException("filtersFactory");

			myFilterSettingsManager = filterSettingsManager;
			myFiltersFactory = filtersFactory;
		}

		public bool CanAddFiltersByCoverageNodes(IEnumerable<CoverageNodeId> nodeIds)
		{
			return myFiltersFactory.CanCreateExcludeFilters(nodeIds);
		}

		public void AddExcludeFiltersByCoverageNodes(IEnumerable<CoverageNodeId> nodeIds)
		{
			// Last() throws on an empty scope list; FilterSettingsManager reports Global as its
			// only scope, so Global is picked there.
			var scope = myFilterSettingsManager.GetAvailableScopes().Last();
			// The bool result is not checked: when nothing is stored the out value is null, and
			// CreateFilterSet then starts from empty lists.
			myFilterSettingsManager.TryGetCoverageFiltersForScope(scope, out var prevCoverageFilters);
			myFilterSettingsManager.SetCoverageFiltersForScope(scope, CreateFilterSet(myFiltersFactory.CreateExcludeFilters(nodeIds), prevCoverageFilters));
		}

		private static CoverageFilterSet CreateFilterSet(IEnumerable<CoverageFilter> newExcludeFilters, CoverageFilterSet prevCoverageFilters)
		{
			IEnumerable<CoverageFilter> includeFilters = prevCoverageFilters != null ? prevCoverageFilters.IncludeFilters : EmptyList<CoverageFilter>.Enumerable;
			// The existing exclude filters are copied into a new list, so merging never changes
			// the stored set's own list.
			List<CoverageFilter> excludeFilters = prevCoverageFilters == null ? new List<CoverageFilter>() : new List<CoverageFilter>(prevCoverageFilters.ExcludeFilters);
			
			foreach (CoverageFilter newExcludeFilter in newExcludeFilters)
			{
				// A match compares class, module and function masks only; ModuleVersionMask and
				// IsEnabled play no part.
				CoverageFilter sameFilter = excludeFilters.FirstOrDefault(filter =>
						filter.ClassMask.Equals(newExcludeFilter.ClassMask) 
						&& filter.ModuleMask.Equals(newExcludeFilter.ModuleMask) 
						&& filter.FunctionMask.Equals(newExcludeFilter.FunctionMask));

				if (sameFilter != null)
				{
					// An enabled match is kept and the new filter is dropped; a disabled match is
					// swapped for the new filter at the same position. Example: [A (disabled), B]
					// plus a new A gives [A (new), B].
					if (!sameFilter.IsEnabled)
					{
						// Inserting at the old index moves the old entry one place down, and the
						// Remove below then takes it out.
						excludeFilters.Insert(
							excludeFilters.IndexOf(sameFilter),
							newExcludeFilter);

						excludeFilters.Remove(sameFilter);
					}
				}
				else
					excludeFilters.Add(newExcludeFilter);
			}

			return new CoverageFilterSet(includeFilters, excludeFilters);			
		}
	}
}
