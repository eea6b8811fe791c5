/*
 * Asynchronously hands out a preloaded coverage runner for the given runner path.
 */
using System.Threading.Tasks;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  public interface IPreloadedCoverageTaskRunnersPool
  {
    Task<IPreloadedCoverageTaskRunner> GetRunner(FileSystemPath runnerPath);
  }
}
