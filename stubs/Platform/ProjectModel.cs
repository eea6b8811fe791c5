// Stand-in for the IDE platform's project model (JetBrains.ProjectModel): solutions and projects read from .sln and .csproj files.
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public interface ISolution
  {
    string Name { get; }
    FileSystemPath SolutionFilePath { get; }
  }
}
