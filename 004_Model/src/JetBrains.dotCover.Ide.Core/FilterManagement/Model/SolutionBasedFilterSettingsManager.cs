/*
 * Adds a Solution scope to the filter settings manager, whose coverage and attribute filters are
 * stored in the open solution's shared settings. When a solution opens, at construction or later
 * through AfterSolutionOpened, a child lifetime is defined and each XML setting is bound both ways
 * to an in-memory filter property, using the parse and save converters. A new XML value also
 * raises the filters-changed notification. Before the solution closes, the child lifetime is
 * terminated and both properties are reset to null. Scope lookups ask the base class first and
 * reach the Solution scope only after that.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.dotCover.Ide.Core.Settings.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.FilterManagement.Model
{
  [ShellComponent]
  public class SolutionBasedFilterSettingsManager : FilterSettingsManager
  {
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly ISolutionStateTracker mySolutionStateTracker;
    /// <summary>
    /// Child of myLifetime, created for each opened solution and owning that solution's bindings
    /// and subscriptions; it is null until a solution has been opened.
    /// </summary>
    [CanBeNull] private LifetimeDefinition mySolutionLifetimeDefinition;
    /// <summary>
    /// In-memory side of the binding to the solution's coverage filter XML; it is null while no
    /// solution is open or when the setting could not be bound.
    /// </summary>
    [NotNull] private readonly IProperty<CoverageFilterSet> mySolutionCoverageFilters;
    [NotNull] private readonly IProperty<AttributeFilterSet> mySolutionAttributeFilters;

    public SolutionBasedFilterSettingsManager(
      [NotNull] Lifetime lifetime, [NotNull] ISolutionStateTracker solutionStateTracker, 
      [NotNull] IGlobalSettingsProvider globalSettingsProvider)
      : base(lifetime, globalSettingsProvider)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (solutionStateTracker == null) throw new ArgumentNullException("solutionStateTracker");
      if (globalSettingsProvider == null) throw new ArgumentNullException("globalSettingsProvider");

      myLifetime = lifetime;
      mySolutionStateTracker = solutionStateTracker;

      mySolutionCoverageFilters = new Property<CoverageFilterSet>(lifetime, "SolutionCoverageFilters");
      mySolutionAttributeFilters = new Property<AttributeFilterSet>(lifetime, "SolutionAttributeFilters");

      // Handles a solution that is already open when this component is created; solutions opened
      // later arrive through AfterSolutionOpened.
      if (solutionStateTracker.Solution != null)
        InitSolutionSettings(solutionStateTracker.Solution);

      solutionStateTracker.AfterSolutionOpened.Advise(lifetime, InitSolutionSettings);
      solutionStateTracker.BeforeSolutionClosed.Advise(lifetime, solution => ClearSolutionSettings());
    }

    private void InitSolutionSettings(ISolution solution)
    {
      mySolutionLifetimeDefinition = Lifetimes.Define(myLifetime);

      var sharedSolutionSettingsProvider = solution.GetComponent<ISharedSolutionSettingsProvider>();

      // If the settings provider returns no property, no binding is made and the Solution coverage
      // filters stay null, so TryGetCoverageFiltersForScope reports false for that scope.
      var coverageXmlProperty = sharedSolutionSettingsProvider.GetValueProperty<GlobalFilterSettingsManagerSettings, string>
        (mySolutionLifetimeDefinition.Lifetime, key => key.CoverageFilterXml);
      if (coverageXmlProperty != null)
      {
        PropertyBinding.CreateBidirectional(
          mySolutionLifetimeDefinition.Lifetime, 
          coverageXmlProperty, 
          mySolutionCoverageFilters, 
          ParseCoverageFilters,
          SaveCoverageFilters);

        // Raises the filters-changed notification each time the stored XML takes a new value, so
        // consumers see edits made through either side of the binding.
        coverageXmlProperty.Change.Advise_HasNew(mySolutionLifetimeDefinition.Lifetime, FireFiltersChanged);
      }

      var attributeXmlProperty = sharedSolutionSettingsProvider.GetValueProperty<GlobalFilterSettingsManagerSettings, string>
        (mySolutionLifetimeDefinition.Lifetime, key => key.AttributeFilterXml);
      if (attributeXmlProperty != null)
      {
        PropertyBinding.CreateBidirectional(
          mySolutionLifetimeDefinition.Lifetime, 
          attributeXmlProperty, mySolutionAttributeFilters, 
          ParseAttributeFilters, SaveAttributeFilters);

        attributeXmlProperty.Change.Advise_HasNew(mySolutionLifetimeDefinition.Lifetime, FireFiltersChanged);
      }
    }

    private void ClearSolutionSettings()
    {
      if (mySolutionLifetimeDefinition == null)
        return;

      // Terminating first detaches the bindings, so the null assignments below are not converted
      // by the save delegates and written back into the shared settings.
      mySolutionLifetimeDefinition.Terminate();

      mySolutionCoverageFilters.Value = null;
      mySolutionAttributeFilters.Value = null;
    }

    public override IEnumerable<FilterScope> GetAvailableScopes()
    {
      if (mySolutionStateTracker.Solution != null)
      {
        // Solution is offered as a scope only while a solution is open, and it is listed after the
        // base scopes.
        return base.GetAvailableScopes().Concat(FilterScope.Solution);
      }
      return base.GetAvailableScopes();
    }

    public override bool TryGetCoverageFiltersForScope(FilterScope scope, out CoverageFilterSet filters)
    {
      // Base scopes take precedence; the Solution branch below is reached only when the base class
      // does not answer for the scope.
      if (base.TryGetCoverageFiltersForScope(scope, out filters))
        return true;

      // Cleared so that a value the base call may have left in the out parameter never leaks into
      // a false result.
      filters = null;

      if (scope != FilterScope.Solution)
        return false;

      // Returns false when the set is null, for example after the solution was closed and the
      // property was reset.
      filters = mySolutionCoverageFilters.Value;
      return filters != null;
    }

    public override void SetCoverageFiltersForScope(FilterScope scope, [CanBeNull] CoverageFilterSet filters)
    {
      if (scope == FilterScope.Solution)
      {
        // The value flows through the binding into the solution's shared settings, which exist
        // only while a solution is open, so writing this scope without one throws.
        if (mySolutionStateTracker.Solution == null)
          throw new ApplicationException("Solution not opened");

        mySolutionCoverageFilters.SetValue(filters);
      }
      else
        base.SetCoverageFiltersForScope(scope, filters);
    }

    public override bool TryGetAttributeFiltersForScope(FilterScope scope, out AttributeFilterSet filters)
    {
      // Same lookup order as for coverage filters: the base scopes first, then the Solution
      // property, with a null value treated as not found.
      if (base.TryGetAttributeFiltersForScope(scope, out filters))
        return true;

      filters = null;

      if (scope != FilterScope.Solution)
        return false;

      filters = mySolutionAttributeFilters.Value;
      return filters != null;
    }

    public override void SetAttributeFiltersForScope(FilterScope scope, [CanBeNull] AttributeFilterSet filters)
    {
      // Mirrors the coverage setter: Solution-scope writes need an open solution, and every other
      // scope is handled by the base class.
      if (scope == FilterScope.Solution)
      {
        if (mySolutionStateTracker.Solution == null)
          throw new ApplicationException("Solution not opened");

        mySolutionAttributeFilters.SetValue(filters);
      }
      else
        base.SetAttributeFiltersForScope(scope, filters);
    }
  }
}
