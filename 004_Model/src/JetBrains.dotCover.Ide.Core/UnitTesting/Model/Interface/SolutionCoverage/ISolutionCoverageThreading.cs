/*
 * Exposes the task scheduler used for cumulative snapshot tasks.
 */
using System.Threading.Tasks;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ISolutionCoverageThreading
  {
    TaskScheduler CumulativeSnapshotTasksScheduler { get; }
  }
}
