/*
 * Exposes the solution's current assembly names and a parameterless signal raised when they
 * change.
 */
using System.Collections.Generic;
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.Filtering.Model
{
  public interface ISolutionAssemblyNamesTracker
  {
    IEnumerable<string> AssemblyNames { get; }
    ISimpleSignal AssemblyNamesChanged { get; }
  }
}
