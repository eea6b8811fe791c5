/*
 * Derives a snapshot's settings file path by appending ".settings", so "run.snap" becomes
 * "run.snap.settings".
 */
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.Settings.Model.Interface
{
    public static class SnapshotSettingsFilePathBuilder
    {
        public static FileSystemPath GetSettingsFilePath(FileSystemPath snapshotFilePath)
        {
            return snapshotFilePath.AddSuffix(".settings");
        }
    }
}
