/*
 * Locates session snapshots: a root directory, a relative directory for each session id, and the
 * reverse lookup from directory to session id.
 */
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface
{
  public interface IUnitTestSessionSnapshotLocationProvider
  {
    FileSystemPath GetRootDirectory();
    RelativePath GetSessionSnapshotDirectory(string sessionId);
    bool TryGetSessionIdByDirectory(RelativePath directory, out string sessionId);
  }
}
