using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.Settings.Model
{
    /// <summary>
    /// Remembers the snapshot settings files that have been given; a file is reported as changed only the first time.
    /// </summary>
    internal static class ProfilingSnapshotChanged
    {
        /// <summary>
        /// Static and shared process-wide, so remembered paths are never forgotten.
        /// </summary>
        private static readonly HashSet<FileSystemPath> ourPaths = new HashSet<FileSystemPath>();

        /// <summary>
        /// Returns true only on the first call for a given path. Later calls with an equal path
        /// return false.
        /// </summary>
        public static bool TrySet(FileSystemPath settingsStoragePath)
        {
            lock (ourPaths)
                return ourPaths.Add(settingsStoragePath);
        }
    }
}
