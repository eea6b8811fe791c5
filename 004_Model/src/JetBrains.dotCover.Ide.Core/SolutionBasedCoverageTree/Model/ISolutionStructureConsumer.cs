/*
 * Accepts a solution structure provider together with the lifetime during which it is supplied.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;

namespace JetBrains.dotCover.Ide.Core.SolutionBasedCoverageTree.Model
{
  public interface ISolutionStructureConsumer
  {
    void SetSolutionStructureProvider(
      Lifetime lifetime, ISolutionStructureProvider solutionStructureProvider);
  }
}
