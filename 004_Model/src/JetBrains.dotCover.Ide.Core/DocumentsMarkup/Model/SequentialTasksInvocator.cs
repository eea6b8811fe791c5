/*
 * Chains runs of an async action so that each run starts as a continuation of the previous run's
 * task, on the given scheduler.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Application.Threading.Tasks;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
    // Make sure action is never started until the prev action is finished
    internal class SequentialTasksInvocator
    {
        private readonly Func<Task> myAsyncAction;
        private readonly TaskScheduler myTaskScheduler;

        private Task myCurrentTask;

        public SequentialTasksInvocator(TaskScheduler taskScheduler, Func<Task> asyncAction)
        {
            myAsyncAction = asyncAction;
            myTaskScheduler = taskScheduler;
            // Starting from a completed task lets the first call run without waiting.
            myCurrentTask = TaskEx.CompletedTask;
        }

        public void BeginInvoke()
        {
            lock (this)
            {
                // No continuation options are given, so the next run starts even if the previous
                // one faulted or was cancelled. Unwrap makes the chain wait for the task the
                // action returns, not just its start. The lock keeps two callers from chaining
                // onto the same task.
                myCurrentTask = myCurrentTask.ContinueWith(t => myAsyncAction(), myTaskScheduler).Unwrap();
            }
        }
    }
}
