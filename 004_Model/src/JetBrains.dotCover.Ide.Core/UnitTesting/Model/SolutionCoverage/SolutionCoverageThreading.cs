/*
 * Supplies one solution-wide task scheduler that runs cumulative snapshot work one item at a time.
 * The scheduler is built on first use and bound to the solution lifetime.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.ProjectModel;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageThreading : ISolutionCoverageThreading
  {
    private readonly Lazy<TaskScheduler> myCumulativeSnapshotTasksScheduler;

    public SolutionCoverageThreading(Lifetime lifetime, IThreading threading)
    {
      // Lazy gives every caller the same instance, so tasks queued by different components run in
      // order against each other.
      myCumulativeSnapshotTasksScheduler = new Lazy<TaskScheduler>(() => new SingleThreadExecutorView(lifetime, threading.Tasks, "CumulativeCoverageSnapshotTasksScheduler"));
    }

    public TaskScheduler CumulativeSnapshotTasksScheduler => myCumulativeSnapshotTasksScheduler.Value;
  }
}
