/*
 * Contract for checking whether coverage nodes can become filters, and for adding exclude filters
 * built from them.
 */
using System.Collections.Generic;

using JetBrains.dotCover.Workspace.Contract.CoverageTree;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface
{
  public interface ICoverageFiltersAdder
  {
    bool CanAddFiltersByCoverageNodes(IEnumerable<CoverageNodeId> nodeIds);
    void AddExcludeFiltersByCoverageNodes(IEnumerable<CoverageNodeId> nodeIds);
  }
}
