/*
 * Supplies solution-scoped attribute and coverage filters to its settings-based base class, which
 * reads user filters for FilterScope.Solution and asks the two overrides for a predefined set
 * chosen by the current PredefinedFiltersType value. FiltersChanged collects three kinds of
 * change: filter settings edits, every new PredefinedFiltersType value, and, only while that value
 * is IncludeSolution, changes to the solution's assembly names. IncludeSolution coverage filters
 * are rebuilt from the tracker's current names on each request. Listeners therefore must query
 * again after the signal fires.
 */
using System.Linq;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Filtering.Model;
using JetBrains.dotCover.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Model;
using JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Ide.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.Filtering.Model
{
    [SolutionComponent]
    public class SolutionFiltersProvider : SettingsBasedFiltersProviderBase, ISolutionFiltersProvider
    {
        private readonly IDefaultFiltersProvider myDefaultFiltersProvider;
        private readonly ISolutionAssemblyNamesTracker mySolutionAssemblyNamesTracker;

        public SolutionFiltersProvider(
            Lifetime lifetime,
            ISettingsStore settingsStore,
            IFilterSettingsManager filterSettingsManager,
            IDefaultFiltersProvider defaultFiltersProvider,
            ISolutionAssemblyNamesTracker solutionAssemblyNamesTracker)
            : base(lifetime, settingsStore, filterSettingsManager)
        {
            myDefaultFiltersProvider = defaultFiltersProvider;
            mySolutionAssemblyNamesTracker = solutionAssemblyNamesTracker;

            FiltersChanged = new SimpleSignal(lifetime, "SolutionFiltersProvider.FiltersChanged");
            filterSettingsManager.FiltersChanged.FlowInto(lifetime, FiltersChanged);

            // ForEachValue gives each value its own lifetime, which ends when the value changes,
            // so the assembly-name subscription below stops once the type moves away from
            // IncludeSolution.
            PredefinedFiltersType.ForEachValue(lifetime, (valueLifetime, type) =>
            {
                if (type == Interactive.Core.Filtering.Model.Interface.PredefinedFiltersType.IncludeSolution)
                {
                    solutionAssemblyNamesTracker.AssemblyNamesChanged.FlowInto(valueLifetime, FiltersChanged);
                }

                // Fires for every value, including the initial one, because each type yields a
                // different predefined filter set.
                FiltersChanged.Fire();
            });
        }

        protected override FilterScope FilterSettingsManagerScope => FilterScope.Solution;

        public ISimpleSignal FiltersChanged { get; }

        protected override AttributeFilterSet GetPredefinedAttributeFilters()
        {
            switch (PredefinedFiltersType.Value)
            {
                // None and IncludeSolution add no predefined attribute filters, so null is
                // returned for both.
                case Interactive.Core.Filtering.Model.Interface.PredefinedFiltersType.None:
                case Interactive.Core.Filtering.Model.Interface.PredefinedFiltersType.IncludeSolution:
                    return null;

                case Interactive.Core.Filtering.Model.Interface.PredefinedFiltersType.ExcludeSystemAndDotCover:
                    return myDefaultFiltersProvider.GetAttributeFilters();

                default:
                    // Any enum value not handled above throws instead of silently yielding no
                    // filters.
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        protected override CoverageFilterSet GetPredefinedCoverageFilters()
        {
            switch (PredefinedFiltersType.Value)
            {
                case Interactive.Core.Filtering.Model.Interface.PredefinedFiltersType.None:
                    return null;

                case Interactive.Core.Filtering.Model.Interface.PredefinedFiltersType.ExcludeSystemAndDotCover:
                    return myDefaultFiltersProvider.GetCoverageFilters();

                // Each tracked assembly name becomes one CoverageFilter with wildcards in the
                // other three positions and the flag true, all in the first list, with the second
                // list empty. Example: names A and B give two filters, (A,*,*,*) and (B,*,*,*).
                case Interactive.Core.Filtering.Model.Interface.PredefinedFiltersType.IncludeSolution:
                    return new CoverageFilterSet(
                        mySolutionAssemblyNamesTracker.AssemblyNames.Select(
                            name => new CoverageFilter(name, "*", "*", "*", true)).ToList(),
                        EmptyList<CoverageFilter>.Instance);

                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }
    }
}
