// Stand-in for the coverage engine's filter contract (JetBrains.dotCover.Workspace.Contract.Filtering) and its filter providers.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.dotCover.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Core.Filtering.Model.Interface.ExtensionPoints;
using JetBrains.dotCover.Workspace.Contract.Filtering;

namespace JetBrains.dotCover.Workspace.Contract.Filtering
{
  public class CoverageFilter
  {
    public CoverageFilter() : this("*", "*", "*", "*") { }

    public CoverageFilter(string moduleMask, string moduleVersionMask, string classMask, string functionMask, bool isEnabled = true, bool isExcludeFilter = false)
    {
      ModuleMask = moduleMask;
      ModuleVersionMask = moduleVersionMask;
      ClassMask = classMask;
      FunctionMask = functionMask;
      IsEnabled = isEnabled;
    }

    public string ModuleMask { get; }
    public string ModuleVersionMask { get; }
    public string ClassMask { get; }
    public string FunctionMask { get; }
    public bool IsEnabled { get; }

    public override bool Equals(object obj) => obj is CoverageFilter other && other.ModuleMask == ModuleMask && other.ModuleVersionMask == ModuleVersionMask &&
      other.ClassMask == ClassMask && other.FunctionMask == FunctionMask && other.IsEnabled == IsEnabled;
    public override int GetHashCode() => (ModuleMask + "|" + ModuleVersionMask + "|" + ClassMask + "|" + FunctionMask).GetHashCode() * 2 + (IsEnabled ? 1 : 0);
  }

  public class CoverageFilterSet
  {
    public CoverageFilterSet(IEnumerable<CoverageFilter> includeFilters, IEnumerable<CoverageFilter> excludeFilters)
    {
      IncludeFilters = includeFilters.ToList();
      ExcludeFilters = excludeFilters.ToList();
    }

    public IList<CoverageFilter> IncludeFilters { get; }
    public IList<CoverageFilter> ExcludeFilters { get; }

    public override bool Equals(object obj) => obj is CoverageFilterSet other && other.IncludeFilters.SequenceEqual(IncludeFilters) && other.ExcludeFilters.SequenceEqual(ExcludeFilters);
    public override int GetHashCode() => IncludeFilters.Concat(ExcludeFilters).Aggregate(17, (hash, filter) => hash * 31 + filter.GetHashCode());
  }

  public class AttributeFilter
  {
    public AttributeFilter(string classMask, bool isEnabled = true)
    {
      ClassMask = classMask;
      IsEnabled = isEnabled;
    }

    public string ClassMask { get; }
    public bool IsEnabled { get; }

    public override bool Equals(object obj) => obj is AttributeFilter other && other.ClassMask == ClassMask && other.IsEnabled == IsEnabled;
    public override int GetHashCode() => (ClassMask ?? "").GetHashCode() * 2 + (IsEnabled ? 1 : 0);
  }

  public class AttributeFilterSet
  {
    public AttributeFilterSet(IEnumerable<AttributeFilter> excludeFilters)
    {
      ExcludeFilters = excludeFilters.ToList();
    }

    public IList<AttributeFilter> ExcludeFilters { get; }

    public override bool Equals(object obj) => obj is AttributeFilterSet other && other.ExcludeFilters.SequenceEqual(ExcludeFilters);
    public override int GetHashCode() => ExcludeFilters.Aggregate(17, (hash, filter) => hash * 31 + filter.GetHashCode());
  }
}

namespace JetBrains.dotCover.Core.Filtering.Model.Interface
{
  public interface IFiltersProvider
  {
    CoverageFilterSet GetCoverageFilters();
    AttributeFilterSet GetAttributeFilters();
  }

  public interface IDefaultFiltersProvider : IFiltersProvider { }
}

namespace JetBrains.dotCover.Core.Filtering.Model.Interface.ExtensionPoints
{
  /// <summary>Marks a class that adds its exclude filters to the standard predefined ones; the shell creates each one.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class DefaultCoverageFiltersProviderAttribute : Attribute { }

  public interface IDefaultCoverageFiltersProvider
  {
    IEnumerable<CoverageFilter> GetExcludeFilters();
  }
}

namespace JetBrains.dotCover.Core.Filtering.Model
{
  /// <summary>The standard predefined filters: they leave out the system's assemblies and the product's own.</summary>
  [ShellComponent]
  public class DefaultFiltersProvider : IDefaultFiltersProvider
  {
    private readonly List<IDefaultCoverageFiltersProvider> myExtensions;

    public DefaultFiltersProvider(IEnumerable<IDefaultCoverageFiltersProvider> extensions) { myExtensions = extensions.ToList(); }

    private static readonly string[] ourExcludedModules = { "mscorlib", "netstandard", "System*", "Microsoft.*", "JetBrains.*" };
    private static readonly string[] ourExcludedAttributes = { "System.Runtime.CompilerServices.CompilerGeneratedAttribute" };

    public CoverageFilterSet GetCoverageFilters() =>
      new CoverageFilterSet(new CoverageFilter[0], ourExcludedModules.Select(module => new CoverageFilter(module, "*", "*", "*"))
        .Concat(myExtensions.SelectMany(extension => extension.GetExcludeFilters())));

    public AttributeFilterSet GetAttributeFilters() => new AttributeFilterSet(ourExcludedAttributes.Select(mask => new AttributeFilter(mask)));
  }
}
