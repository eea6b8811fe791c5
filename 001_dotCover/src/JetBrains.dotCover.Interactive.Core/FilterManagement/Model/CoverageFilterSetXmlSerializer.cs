/*
 * Converts a coverage filter set to and from XML. Include and exclude filters are kept apart under
 * IncludeFilters and ExcludeFilters child elements, each holding one Filter element per filter
 * with module, module version, class and function masks plus an enabled flag. ReadFromXml runs
 * ReadFilters once per group and builds a CoverageFilterSet, while WriteToXml runs WriteFilters
 * for the same two groups in the same order. An absent group reads as empty, an absent mask as
 * "*", and an absent enabled flag as true, so a partial document still loads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model
{
	static class CoverageFilterSetXmlSerializer
	{
		private const string IncludeFiltersElementName = "IncludeFilters";
		private const string ExcludeFiltersElementName = "ExcludeFilters";
		private const string FilterElementName = "Filter";
		private const string ModuleMaskAttributeName = "ModuleMask";
		private const string ModuleVersionMaskAttributeName = "ModuleVersionMask";
		private const string ClassMaskAttributeName = "ClassMask";
		private const string FunctionMaskAttributeName = "FunctionMask";
		private const string IsEnabled = "IsEnabled";

		public static CoverageFilterSet ReadFromXml(
			[NotNull] XmlElement element)
		{
			if (element == null)
				throw new ArgumentNullException("element");

			var includeFilters = ReadFilters(element, IncludeFiltersElementName);

			var excludeFilters = ReadFilters(element, ExcludeFiltersElementName);

			return new CoverageFilterSet(includeFilters, excludeFilters);
		}

		public static void WriteToXml(
			[NotNull] CoverageFilterSet filters,
			[NotNull] XmlElement element)
		{
			if (filters == null)
				throw new ArgumentNullException("filters");

			if (element == null)
				throw new ArgumentNullException("element");

			// WriteFilters creates the group element before looping, so both groups are written
			// even when a list is empty.
			WriteFilters(filters.IncludeFilters, element, IncludeFiltersElementName);
			WriteFilters(filters.ExcludeFilters, element, ExcludeFiltersElementName);
		}

		/// <summary>
		/// The result is a deferred LINQ query: elements become CoverageFilter objects only when
		/// the caller enumerates it.
		/// </summary>
		private static IEnumerable<CoverageFilter> ReadFilters(XmlElement element, string filtersElementName)
		{
			// SelectSingleNode takes the first direct child with this name; further groups with
			// the same name are not read.
			var filtersElement = element.SelectSingleNode(filtersElementName);

			if (filtersElement == null)
				return EmptyList<CoverageFilter>.InstanceList;

			var filterNodes = filtersElement.SelectNodes(FilterElementName);
			if (filterNodes == null)
				return EmptyList<CoverageFilter>.InstanceList;

			// OfType turns the untyped XmlNodeList into elements; each missing attribute gets the
			// same defaults as in AttributeFilterSetXmlSerializer.
			return
				from filterElement in filterNodes.OfType<XmlElement>()
				select new CoverageFilter(
					filterElement.HasAttribute(ModuleMaskAttributeName) ? filterElement.GetAttribute(ModuleMaskAttributeName) : "*",
					filterElement.HasAttribute(ModuleVersionMaskAttributeName) ? filterElement.GetAttribute(ModuleVersionMaskAttributeName) : "*",
					filterElement.HasAttribute(ClassMaskAttributeName) ? filterElement.GetAttribute(ClassMaskAttributeName) : "*",
					filterElement.HasAttribute(FunctionMaskAttributeName) ? filterElement.GetAttribute(FunctionMaskAttributeName) : "*",
					!filterElement.HasAttribute(IsEnabled) || filterElement.GetAttribute<bool>(IsEnabled).GetValueOrDefault(true));
		}

		private static void WriteFilters(
			IEnumerable<CoverageFilter> filters,
			XmlElement element,
			string filtersElementName)
		{
			// The group element is created once, and every filter of the group becomes a child of
			// it.
			XmlElement filtersElement = XmlUtil.CreateElement(element, filtersElementName);

			foreach (var filter in filters)
			{
				XmlElement filterElement = XmlUtil.CreateElement(filtersElement, FilterElementName);
				filterElement.SetAttribute(ModuleMaskAttributeName, filter.ModuleMask);
				filterElement.SetAttribute(ModuleVersionMaskAttributeName, filter.ModuleVersionMask);
				filterElement.SetAttribute(ClassMaskAttributeName, filter.ClassMask);
				filterElement.SetAttribute(FunctionMaskAttributeName, filter.FunctionMask);
				// Invariant culture gives "True" or "False", which GetAttribute<bool> reads back
				// in ReadFilters.
				filterElement.SetAttribute(IsEnabled, filter.IsEnabled.ToString(CultureInfo.InvariantCulture));
			}
		}
	}
}
