/*
 * Runs the routine that covers tests lacking coverage info in the given session.
 */
using JetBrains.ReSharper.UnitTestFramework.Session;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ICoverTestsWithMissingCoverageInfoRoutine
  {
    void Execute(IUnitTestSession session);
  }
}
