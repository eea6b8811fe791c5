/*
 * Places coverage snapshots of unit test sessions in a per-solution folder under the IDE host
 * folder, and converts between session ids and their snapshot subfolders. The folder name combines
 * the solution name with a hash of the solution file path.
 */
using JetBrains.Application;
using JetBrains.Application.BuildScript;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  [SolutionComponent]
  internal class UnitTestSessionSnapshotLocationProvider : IUnitTestSessionSnapshotLocationProvider
  {
    private const string UnitTestSessionSnapshotsFolder = "UnitTestSessionCoverageSnapshots";
    
    private readonly FileSystemPath myRootDirectory;


    public UnitTestSessionSnapshotLocationProvider(ISolution solution, IApplicationHost applicationHost)
    {
      // Avoid name collisions that can be caused by matched solution names in different folders.
      var postfix = $"_{solution.Name}.{solution.SolutionFilePath.FullPath.GetPlatformIndependentHashCode()}";
      myRootDirectory = applicationHost
        .GetHostFolder(HostFolderLifetime.RestartedApplication, ApplicationHostDetails.IdeDirectoryProvider) /
        UnitTestSessionSnapshotsFolder / postfix;
    }

    
    public FileSystemPath GetRootDirectory()
    {
      return myRootDirectory;
    }

    
    /// <summary>
    /// The session id is used as the relative path itself, so TryGetSessionIdByDirectory reverses
    /// it: session abc maps to folder abc, whose Name is abc.
    /// </summary>
    public RelativePath GetSessionSnapshotDirectory(string sessionId)
    {
      return (RelativePath)sessionId;
    }


    /// <summary>
    /// Always succeeds. For a path with several parts only the last is returned, so a/b yields b.
    /// </summary>
    public bool TryGetSessionIdByDirectory(RelativePath directory, out string sessionId)
    {
      sessionId = directory.Name;
      return true;
    }
  }
}
