/*
 * Keeps the global coverage and attribute filter sets in step with string settings that hold their
 * XML, and serves them through IFilterSettingsManager for the single Global scope. The constructor
 * creates two in-memory properties and binds each in both directions to its XML setting, parsing
 * on read and serializing on write. It raises FiltersChanged whenever either setting string
 * changes. It then adds a fixed list of default attribute filters, recording in a third setting
 * which defaults have been applied, so a default the user later removes is not added again; this
 * check reruns on every change of the attribute filters. Other scopes read as absent and ignore
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.DataFlow;
using static JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Util;
using JetBrains.Application.Settings;
using System.Reflection;
using System.Linq;
using JetBrains.dotCover.Workspace;
using JetBrains.Util.Reflection;
using JetBrains.Util.Logging;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model
{
	/// <summary>
	/// Each entry is a string setting whose default is empty.
	/// </summary>
	[SettingsKey(typeof(Missing), "Global coverage and attribute filters' settings")]
	class GlobalFilterSettingsManagerSettings
	{
		[SettingsEntry("", "Coverage filters")]
		public readonly string CoverageFilterXml;

		[SettingsEntry("", "Attribute filters")]
		public readonly string AttributeFilterXml;

		/// <summary>
		/// Semicolon-separated class masks of the default attribute filters already applied once.
		/// </summary>
		[SettingsEntry("", "Applied default attribute filters")]
		public readonly string AppliedDefaultAttributeFilterString;
	}

	[ShellComponent]
	public class FilterSettingsManager : IFilterSettingsManager
	{
		public FilterSettingsManager(
			[NotNull] Lifetime lifetime,
			[NotNull] IGlobalSettingsProvider globalSettingsProvider)
		{
			if (lifetime == null)
				throw new ArgumentNullException("lifetime");
			if (globalSettingsProvider == null)
				throw new ArgumentNullException("globalSettingsProvider");

			myLifetime = lifetime;
			myGlobalSettingsProvider = globalSettingsProvider;

			myGlobalCoverageFilters = new Property<CoverageFilterSet>(lifetime, "GlobalCoverageFilters");
			myGlobalAttributeFilters = new Property<AttributeFilterSet>(lifetime, "GlobalAttributeFilters");

			myAppliedDefaultAttributeFilters = myGlobalSettingsProvider.GetValueProperty(myLifetime, (GlobalFilterSettingsManagerSettings key) => key.AppliedDefaultAttributeFilterString);

			// Firing needs myReadonlyToken, which only this class holds; FireFiltersChanged passes
			// it.
			FiltersChanged = new SimpleSignal(lifetime, "FilterSettingsManager.FiltersChanged")
				.EnsureReadonly(lifetime, myReadonlyToken);

			// The bindings are made before the defaults are applied, so the check sees the stored
			// user filters and its result is saved back to the setting.
			InitGlobalSettings();

			SetDefaultGlobalAttributeFilterSettingsIfNeeded();

			// The handler returns at once when every default is already recorded as applied, which
			// keeps the write made inside it from looping.
			myGlobalAttributeFilters.Change.Advise(lifetime, SetDefaultGlobalAttributeFilterSettingsIfNeeded);
		}

		protected void FireFiltersChanged()
		{
			FiltersChanged.Fire(true, myReadonlyToken);
		}

		private void InitGlobalSettings()
		{
			var xmlString = myGlobalSettingsProvider.GetValueProperty(myLifetime, (GlobalFilterSettingsManagerSettings key) => key.CoverageFilterXml);
			if (xmlString != null)
			{
				PropertyBinding.CreateBidirectional(myLifetime,
					xmlString,
					myGlobalCoverageFilters,
					ParseCoverageFilters,
					SaveCoverageFilters);

				// Any change of the stored coverage filter string, whatever its source, raises
				// FiltersChanged.
				xmlString.Change.Advise_NoAcknowledgement(myLifetime, FireFiltersChanged);
			}

			xmlString = myGlobalSettingsProvider.GetValueProperty(myLifetime, (GlobalFilterSettingsManagerSettings key) => key.AttributeFilterXml);
			if (xmlString != null)
			{
				PropertyBinding.CreateBidirectional(myLifetime,
					xmlString,
					myGlobalAttributeFilters,
					ParseAttributeFilters,
					SaveAttributeFilters);

				xmlString.Change.Advise_NoAcknowledgement(myLifetime, FireFiltersChanged);
			}
		}

		/// <summary>
		/// Example: with the setting at its empty default, Split gives one empty string, so both
		/// defaults stay; if the user's filters already hold GeneratedCodeAttribute, only
		/// ExcludeFromCodeCoverageAttribute is added, and the applied string becomes both names
		/// joined by ';'.
		/// </summary>
		private void SetDefaultGlobalAttributeFilterSettingsIfNeeded()
		{
			var defaultFiltersToSet = myDefaultAttributeFilters.ToSet();

			var appliedFilters = myAppliedDefaultAttributeFilters.Value.Split(';');
			foreach (var filter in appliedFilters)
				defaultFiltersToSet.Remove(filter);

			if (defaultFiltersToSet.IsEmpty())
				return;

			// A default whose class mask is already among the filters, enabled or not, is not
			// added a second time.
			if (myGlobalAttributeFilters.Value != null)
			{
				var alreadExisingExcludeFilters = myGlobalAttributeFilters.Value.ExcludeFilters;
				foreach (var filter in alreadExisingExcludeFilters)
					defaultFiltersToSet.Remove(filter.ClassMask);
			}

			if (defaultFiltersToSet.IsEmpty())
				return;

			// Every default is recorded, including ones skipped because already present. The empty
			// entry from Split is dropped by the length check. The record is written before the
			// filter property so the rerun set off by that write finds nothing to do.
			myAppliedDefaultAttributeFilters.Value = appliedFilters.Union(myDefaultAttributeFilters).Where(filter => filter.Length > 0).AggregateString(";");

			// New defaults are enabled and are appended after any existing filters.
			var newAttributeFilters = defaultFiltersToSet.Select(classMask => new AttributeFilter(classMask, true));

			if (myGlobalAttributeFilters.Value == null)
				myGlobalAttributeFilters.Value = new AttributeFilterSet(newAttributeFilters);
			else
			{
				var alreadExisingExcludeFilters = myGlobalAttributeFilters.Value.ExcludeFilters;
				myGlobalAttributeFilters.Value = new AttributeFilterSet(alreadExisingExcludeFilters.Concat(newAttributeFilters));					
			}
		}

		#region Filter settings serialization helpers

		/// <summary>
		/// Null or empty text gives null, and a parse failure is swallowed by Logger.CatchIgnore,
		/// so a broken setting also reads as no filters.
		/// </summary>
		[CanBeNull]
		protected static CoverageFilterSet ParseCoverageFilters([CanBeNull] string xml)
		{
			CoverageFilterSet result = null;
			if (!string.IsNullOrEmpty(xml))
				Logger.CatchIgnore(() => result = TypeConverterUtil.FromStringThruXml(xml, CoverageFilterSetXmlSerializer.ReadFromXml));
			return result;
		}

		/// <summary>
		/// A null set is saved as an empty string, which ParseCoverageFilters maps back to null;
		/// otherwise the XML is written under a root element named "data".
		/// </summary>
		[NotNull]
		protected static string SaveCoverageFilters([CanBeNull] CoverageFilterSet filters)
		{
			return filters != null
				? TypeConverterUtil.ToStringThruXml(
					element => CoverageFilterSetXmlSerializer.WriteToXml(filters, element), "data")
				: string.Empty;
		}

		/// <summary>
		/// Same rules as ParseCoverageFilters: empty text or a parse failure yields null.
		/// </summary>
		[CanBeNull]
		protected static AttributeFilterSet ParseAttributeFilters([CanBeNull] string xml)
		{
			AttributeFilterSet result = null;
			if (!string.IsNullOrEmpty(xml))
				Logger.CatchIgnore(() => result = TypeConverterUtil.FromStringThruXml(xml, AttributeFilterSetXmlSerializer.ReadFromXml));
			return result;
		}

		/// <summary>
		/// Same rules as SaveCoverageFilters: null becomes an empty string, and anything else is
		/// written under "data".
		/// </summary>
		[NotNull]
		protected static string SaveAttributeFilters([CanBeNull] AttributeFilterSet filters)
		{
			return filters != null
				? TypeConverterUtil.ToStringThruXml(
					element => AttributeFilterSetXmlSerializer.WriteToXml(filters, element), "data")
				: string.Empty;
		}

		#endregion Filter settings serialization helpers

		#region IFilterSettingsManager Members

		public virtual IEnumerable<FilterScope> GetAvailableScopes()
		{
			return myAvailableScopes;
		}

		/// <summary>
		/// Only Global has storage; other scopes give false with null, and Global also gives false
		/// while no set is stored.
		/// </summary>
		public virtual bool TryGetCoverageFiltersForScope(FilterScope scope, out CoverageFilterSet filters)
		{
			filters = null;
			if (scope != FilterScope.Global)
				return false;

			filters = myGlobalCoverageFilters.Value;
			return filters != null;
		}

		/// <summary>
		/// Writes reach the setting string through the binding; a null set is stored as an empty
		/// string.
		/// </summary>
		public virtual void SetCoverageFiltersForScope(FilterScope scope, CoverageFilterSet filters)
		{
			if (scope != FilterScope.Global)
				return;

			myGlobalCoverageFilters.SetValue(filters);
		}

		public virtual bool TryGetAttributeFiltersForScope(FilterScope scope, out AttributeFilterSet filters)
		{
			filters = null;
			if (scope != FilterScope.Global)
				return false;

			filters = myGlobalAttributeFilters.Value;
			return filters != null;
		}

		/// <summary>
		/// Writes to scopes other than Global are dropped silently.
		/// </summary>
		public virtual void SetAttributeFiltersForScope(FilterScope scope, AttributeFilterSet filters)
		{
			if (scope != FilterScope.Global)
				return;

			myGlobalAttributeFilters.SetValue(filters);
		}

		#endregion

		/// <summary>
		/// The only scope, so callers that take the last scope always get Global.
		/// </summary>
		private readonly IEnumerable<FilterScope> myAvailableScopes = new[] { FilterScope.Global };
		private readonly IProperty<CoverageFilterSet> myGlobalCoverageFilters;
		private readonly IProperty<AttributeFilterSet> myGlobalAttributeFilters;
		private readonly Lifetime myLifetime;
		private readonly IGlobalSettingsProvider myGlobalSettingsProvider;
		private readonly IProperty<string> myAppliedDefaultAttributeFilters;
		private readonly ReadonlyToken myReadonlyToken = new ReadonlyToken("FilterSettingsManager.Token");

		public ISimpleSignal FiltersChanged { get; private set; }

		/// <summary>
		/// Class masks applied as enabled attribute filters until recorded in the applied-defaults
		/// setting.
		/// </summary>
		private readonly IEnumerable<string> myDefaultAttributeFilters = new[]
			{
				"System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute",
				"System.CodeDom.Compiler.GeneratedCodeAttribute"
			};
	}
}
