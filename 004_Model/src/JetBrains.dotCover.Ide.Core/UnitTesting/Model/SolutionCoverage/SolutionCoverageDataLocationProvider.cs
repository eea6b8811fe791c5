/*
 * Works out where this solution's coverage data lives and hands out that one fixed path. The path
 * is a per-instance host folder, then CoverageData, then a segment built from the solution name
 * and a hash of the solution file's full path.
 */
using JetBrains.Application;
using JetBrains.Application.BuildScript;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageDataLocationProvider : ISolutionCoverageDataLocationProvider
  {
    private readonly FileSystemPath myDirectory;

    public SolutionCoverageDataLocationProvider(ISolution solution, IApplicationHost applicationHost)
    {
      // According to CLT-137335 solution name is not enough to determine solution

      var solutionIdentificationString = $"_{solution.Name}.{solution.SolutionFilePath.FullPath.GetPlatformIndependentHashCode()}";
      // Adding the path hash keeps two same-named solutions in different places apart. Only the
      // path is composed here; no directory is created.
      myDirectory = applicationHost.GetHostFolder(HostFolderLifetime.PerInstance, ApplicationHostDetails.DetailedProductInfo) / "CoverageData" / solutionIdentificationString;
    }

    public FileSystemPath GetDirectory() => myDirectory;
  }
}
