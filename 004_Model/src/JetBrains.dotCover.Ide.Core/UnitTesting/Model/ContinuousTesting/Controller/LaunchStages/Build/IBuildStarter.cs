/*
 * Returns a task that yields the solution builder request for continuous testing's build stage.
 */
using System.Threading.Tasks;
using JetBrains.ProjectModel.Features.SolutionBuilders;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Controller.LaunchStages.Build
{
  public interface IBuildStarter
  {
    Task<SolutionBuilderRequest> GetOrCreateStartBuildTask();
  }
}
