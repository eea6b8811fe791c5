/*
 * Creates a directory under the system temp path, then "ToolVendor", then the given relative path,
 * and deletes it when the lifetime ends. If that deletion fails with an access or IO error, a new
 * thread keeps retrying. Other exceptions inside the retry thread go to Logger.Catch.
 */
using System;
using System.IO;
using System.Threading;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface
{
  public static class TemporaryDirectoriesHelper
  {
    public static string CreateTemporaryDirectory(Lifetime lifetime, RelativePath relativePath)
    {
      var directoryPath = FileSystemDefinition.GetTempPath().Combine("ToolVendor").Combine(relativePath).FullPath;
      // Directory.CreateDirectory succeeds if the directory already exists, so two callers with
      // the same relative path share one directory, and the first lifetime to end removes it.
      Directory.CreateDirectory(directoryPath);
      lifetime.AddAction(() =>
      {
        if (!Directory.Exists(directoryPath))
          return;

        try
        {
          Directory.Delete(directoryPath, true);
        }

        catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
        {
          RemoveDirectoryInSeparateThread(directoryPath);
        }
      });

      return directoryPath;
    }

    private static void RemoveDirectoryInSeparateThread(string directoryPath)
    {
      var tryDeleteThread = new Thread(() =>
      {
        Logger.Catch(() =>
        {
          // Up to 10 attempts. Each failed attempt sleeps one second, including the last, so
          // retries can take about 10 seconds before the thread gives up silently.
          for (var i = 10; i > 0; i--)
          {
            if (!Directory.Exists(directoryPath))
              break;

            try
            {
              Directory.Delete(directoryPath, true);
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
              //Some handlers are still not closed - try again after sleep 
              Thread.Sleep(TimeSpan.FromSeconds(1));
              continue;
            }
            break;
          }
        });
      });
      tryDeleteThread.Start();
    }
  }
}
