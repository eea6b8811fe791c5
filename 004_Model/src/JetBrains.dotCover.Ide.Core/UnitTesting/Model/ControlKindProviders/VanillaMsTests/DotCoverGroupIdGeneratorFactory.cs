/*
 * Solution component that supplies the group id generator for a unit-test run in place of the null
 * factory; TryCreate returns null when the run has no non-null element.
 */
using JetBrains.Application.Components;
using JetBrains.Common.UnitTesting.ControlKindProviders.ControlKindProviders.VanillaMsTests;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework.Launch;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ControlKindProviders.VanillaMsTests
{
  [SolutionComponent]
  public class DotCoverGroupIdGeneratorFactory : IGroupIdGeneratorFactory, IHideImplementation<NullGroupIdGeneratorFactory>
  {
    public IGroupIdGenerator TryCreate(IUnitTestRun run)
    {
      return DotCoverGroupIdGenerator.CreateFromRun(run, "Auxiliary");
    }
  }
}
