/*
 * Preloaded coverage runner exposing its profiling instance, symbol search path and id;
 * BindWithRun ties it to a run id.
 */
using JetBrains.ProfilingInstance;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  public interface IPreloadedCoverageTaskRunner
  {
    IMeasureProfilingInstance ProfilingInstance { get; }
    string SymbolSearchPath { get; }
    string Id { get; }

    void BindWithRun(string runId);
  }
}
