/*
 * Converts an attribute filter set to and from XML. ReadFromXml gathers the AttributeFilter child
 * elements of the given element into a new AttributeFilterSet, and WriteToXml appends one such
 * child for each exclude filter, holding only the class mask and the enabled flag. A legacy
 * assembly-or-module mask is still read, but only to log it and decide whether the filter is
 * dropped. Missing attributes fall back to "*" for the class mask and true for the enabled flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Util;
using System.Globalization;
using JetBrains.Util.Logging;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model
{
	static class AttributeFilterSetXmlSerializer
	{
		private const string FilterElementName = "AttributeFilter";
		private const string ClassMaskAttributeName = "ClassMask";
		private const string AssemblyOrModuleMaskAttributeName = "AssemblyOrModule";
		private const string IsEnabled = "IsEnabled";

		public static AttributeFilterSet ReadFromXml(
			[NotNull] XmlElement element)
		{
			if (element == null)
				throw new ArgumentNullException("element");

			var filters = ReadFilters(element);

			return new AttributeFilterSet(filters);
		}

		public static void WriteToXml(
			[NotNull] AttributeFilterSet filters,
			[NotNull] XmlElement element)
		{
			if (filters == null)
				throw new ArgumentNullException("filters");
			if (element == null)
				throw new ArgumentNullException("element");

			// Only ExcludeFilters is written, and reading passes every element back into the set
			// constructor, so both sides deal with the same list.
			WriteFilters(filters.ExcludeFilters, element);
		}

		private static void WriteFilters(
			IEnumerable<AttributeFilter> filters,
			XmlElement element)
		{
			foreach (var filter in filters)
			{
				XmlElement filterElement = XmlUtil.CreateElement(element, FilterElementName);
				filterElement.SetAttribute(ClassMaskAttributeName, filter.ClassMask);
				// Invariant culture keeps the text as "True" or "False", which GetAttribute<bool>
				// in ReadFilters parses back.
				filterElement.SetAttribute(IsEnabled, filter.IsEnabled.ToString(CultureInfo.InvariantCulture));
			}
		}

		[NotNull]
		private static IEnumerable<AttributeFilter> ReadFilters(
			[NotNull] XmlElement element)
		{
			var filters = new List<AttributeFilter>();

			if (element == null)
				return filters;

			// A bare element name matches direct children of element only, not deeper descendants.
			var filterNodes = element.SelectNodes(FilterElementName);
			if (filterNodes == null)
				return filters;

			foreach (XmlNode node in filterNodes)
			{
				var filterElement = node as XmlElement;
				if (filterElement != null)
				{
					string classMask = filterElement.HasAttribute(ClassMaskAttributeName)
						? filterElement.GetAttribute(ClassMaskAttributeName)
						: "*";

					string assemblyOrModuleMask = filterElement.HasAttribute(AssemblyOrModuleMaskAttributeName)
						? filterElement.GetAttribute(AssemblyOrModuleMaskAttributeName)
						: "*";

					// Any character other than '*' means the filter was limited to some module,
					// and that limit cannot be kept.
					if (assemblyOrModuleMask.Any(c => c != '*'))
					{
						Logger.GetLogger(typeof(AttributeFilterSetXmlSerializer)).Info(
							"Attribute filter's 'module' parameter is obsolete and will be ignored ({0})", assemblyOrModuleMask);
						// Once the module limit is dropped, a class mask of only stars (or an
						// empty one, since All is true on empty) would match every class, so the
						// filter is skipped instead. Example: module "Foo.dll" with class "*" is
						// skipped; module "Foo.dll" with class "Bar.*" is kept as "Bar.*".
						if (classMask.All(c => c == '*'))
							continue;
					}

					// An absent IsEnabled means enabled; a present value that yields no bool also
					// falls back to true.
					var filter =
						new AttributeFilter(
							classMask,
							!filterElement.HasAttribute(IsEnabled) || filterElement.GetAttribute<bool>(IsEnabled).GetValueOrDefault(true));

					filters.Add(filter);
				}
			}

			return filters;
		}
	}
}
