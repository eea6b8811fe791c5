/*
 * Holds the settings that define a preloaded coverage runner: filters, runner executable path and
 * NGen image use. A runner configuration can be merged from partial configurations, each of which
 * supplies some of these properties. Equality and hashing compare all four properties, so
 * configurations can be matched by value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  public class PreloadedCoverageTaskRunnerConfiguration : IEquatable<PreloadedCoverageTaskRunnerConfiguration>
  {
    public PreloadedCoverageTaskRunnerConfiguration()
    {
    }

    /// <summary>
    /// Each property must be non-null in exactly one input, otherwise Single throws
    /// InvalidOperationException. For example, the configurator's item supplies both filter sets
    /// and another item supplies RunnerPath and UseNgenImages.
    /// </summary>
    public PreloadedCoverageTaskRunnerConfiguration(IEnumerable<PreloadedCoverageTaskRunnerConfiguration> configurationsToMerge)
    {
      var configurations = configurationsToMerge.AsCollection();
      RunnerPath = configurations.SelectNotNull(config => config.RunnerPath).Single();
      AttributeFilters = configurations.SelectNotNull(config => config.AttributeFilters).Single();
      CoverageFilters = configurations.SelectNotNull(config => config.CoverageFilters).Single();
      UseNgenImages = configurations.SelectNotNull(config => config.UseNgenImages).Single();
    }
    
    public CoverageFilterSet CoverageFilters { get; set; }
    
    public AttributeFilterSet AttributeFilters { get; set; }
    
    public FileSystemPath RunnerPath { get; set; }
    
    public bool? UseNgenImages { get; set; }


    public bool Equals(PreloadedCoverageTaskRunnerConfiguration other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return 
        Equals(CoverageFilters, other.CoverageFilters) 
        && Equals(AttributeFilters, other.AttributeFilters) 
        && Equals(RunnerPath, other.RunnerPath) 
        && Equals(UseNgenImages, other.UseNgenImages);
    }

    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      // The exact type check makes an instance of a derived type unequal even when its properties
      // match.
      if (obj.GetType() != GetType()) return false;
      return Equals((PreloadedCoverageTaskRunnerConfiguration) obj);
    }

    /// <summary>
    /// Null properties add 0, which matches Equals treating two nulls as equal. For example, a
    /// configuration with all four properties null hashes to 0.
    /// </summary>
    public override int GetHashCode()
    {
      unchecked
      {
        var result = (CoverageFilters != null ? CoverageFilters.GetHashCode() : 0);
        result = (result * 397) ^ (AttributeFilters != null ? AttributeFilters.GetHashCode() : 0);
        result = (result * 397) ^ (RunnerPath != null ? RunnerPath.GetHashCode() : 0);
        result = (result * 397) ^ (UseNgenImages.HasValue ? UseNgenImages.GetHashCode() : 0);
        return result;
      }
    }
  }
}
