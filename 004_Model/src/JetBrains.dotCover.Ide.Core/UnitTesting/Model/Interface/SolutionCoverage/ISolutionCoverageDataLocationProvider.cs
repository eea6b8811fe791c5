/*
 * Returns the directory where solution coverage data is located.
 */
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ISolutionCoverageDataLocationProvider
  {
    FileSystemPath GetDirectory();
  }
}
