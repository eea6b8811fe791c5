/*
 * Records solution build requests started by continuous testing, so that later requests can be
 * checked against them.
 */
using JetBrains.ProjectModel.Features.SolutionBuilders;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  public interface IContinuousTestingOwnBuildsRegistry
  {
    void RegisterBuild(SolutionBuilderRequest solutionBuilderRequest);
    bool IsOwnBuild(SolutionBuilderRequest solutionBuilderRequest);
  }
}
