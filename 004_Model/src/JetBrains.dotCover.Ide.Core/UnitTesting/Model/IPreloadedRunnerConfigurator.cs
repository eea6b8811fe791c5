/*
 * Creates preloaded runner configurations, adjusts a supplied one, and signals when configurations
 * must be rebuilt.
 */
using System.Collections.Generic;
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  public interface IPreloadedRunnerConfigurator
  {
    ISimpleSignal ReconfigurationRequired { get; }
    
    IEnumerable<PreloadedCoverageTaskRunnerConfiguration> CreateConfigurations();
    
    void AdjustConfiguration(PreloadedCoverageTaskRunnerConfiguration configuration);
  }
}
