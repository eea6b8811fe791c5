/*
 * Keeps one coverage workspace bound for the solution and publishes it to subscribers.
 * BindToWorkspaceAsync runs on the main guard: it tears down the current workspace, creates the
 * new one through the factory on a free thread, and then binds the result on the guarded
 * main-thread scheduler. A result is bound only if its type is still the latest one requested.
 * Creation tasks are tracked per workspace type, so a repeated request joins the pending task
 * instead of starting a second one. Binding sets ActiveWorkspace and fires the bound signal.
 * Terminating the workspace lifetime fires the before-closed signal and clears the shared fields.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.Util.Threading;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  /// <summary>
  /// This type manages the life-cycle of a single workspace instance (<see cref="IWorkspace"/>), ensuring only a single
  /// workspace is active at a time.
  /// Internally the workspaces are created using the <see cref="IWorkspaceFactory{T}"/>, and are considered "active" once
  /// bound by this class. Any attempt to bind a new type of workspace in time of a previous one being active will terminate the
  /// "old" one (along with all the components subscribed for its life-cycle).
  /// </summary>
  [SolutionComponent]
  internal class SolutionCoverageWorkspaceController : PrioritizedActiveWorkspaceTrackerBase, ISolutionCoverageWorkspaceController
  {
    /// <summary>
    /// Component lifetime; binding tasks are started on it, and once it ends, late creation results
    /// are discarded.
    /// </summary>
    private readonly Lifetime myLifetime;
    private readonly ISolutionCoverageNotificationsSink myNotificationsSink;
    private readonly IThreading myThreading;
    /// <summary>
    /// These three fields are set together when a workspace is bound and reset together to null
    /// when its lifetime terminates.
    /// </summary>
    private IWorkspace myWorkspace;
    private LifetimeDefinition myWorkspaceLifetimeDefinition;
    private SynchronizedLifetime mySynchronizedWorkspaceLifetime;
    private readonly ISimpleSignal myBeforeWorkspaceClosed;
    private readonly ISimpleSignal myBeforeWorkspaceTypeChanged;
    private readonly ISignal<BoundToWorkspaceEventArgs> myBoundToWorkspace;
    /// <summary>
    /// Creation tasks still pending, keyed by workspace type; an entry is removed as soon as its
    /// continuation starts.
    /// </summary>
    private readonly IDictionary<Type, Task> myWorkspaceBindingTasks;
    /// <summary>
    /// Type of the most recent bind request; a creation that completes for any other type is thrown
    /// away.
    /// </summary>
    private Type myLatestWorkspaceType;

    public SolutionCoverageWorkspaceController(Lifetime lifetime, ISolutionCoverageNotificationsSink notificationsSink,
      IActiveWorkspaceTracker activeWorkspaceTracker,
      IThreading threading) : base(lifetime, activeWorkspaceTracker)
    {
      myLifetime = lifetime;
      myNotificationsSink = notificationsSink;
      myThreading = threading;
      myBeforeWorkspaceClosed = new SimpleSignal(lifetime, "SolutionCoverageWorkspaceController.BeforeWorkspaceClosed");
      myBeforeWorkspaceTypeChanged = new SimpleSignal(lifetime, "SolutionCoverageWorkspaceController.BeforeWorkspaceTypeChanged");
      myBoundToWorkspace = new Signal<BoundToWorkspaceEventArgs>(lifetime, "SolutionCoverageWorkspaceController.BoundToWorkspace");
      myWorkspaceBindingTasks = new Dictionary<Type, Task>();
      // When the solution component ends, a bound workspace is terminated; this must happen on the
      // main thread.
      lifetime.AddAction(() =>
      {
        myThreading.Dispatcher.AssertAccess();
        if (myWorkspace != null)
          myWorkspaceLifetimeDefinition.Terminate();
      });
    }

    public Task BindToWorkspaceAsync<TWorkspace>(IWorkspaceFactory<TWorkspace> workspaceFactory)
      where TWorkspace : class, IWorkspace
    {
      return myThreading.Tasks.StartNew(myLifetime, Scheduling.MainGuard, () =>
      {
        // A healthy workspace of the requested type is kept, but one with communication issues is
        // rebuilt even when it has the same type.
        if (myWorkspace is TWorkspace tWorkspace && !tWorkspace.HasCommunicationIssues())
          return; // Already using this type of workspace

        if (myWorkspace != null)
        {
          // Subscribers are told about the type change only when the old workspace can still
          // communicate.
          if (!myWorkspace.HasCommunicationIssues())
            myBeforeWorkspaceTypeChanged.Fire();
          myWorkspaceLifetimeDefinition.Terminate();
        }

        var workspaceType = typeof(TWorkspace);
        myLatestWorkspaceType = workspaceType;

        // The old workspace is already terminated at this point, so a pending creation for this
        // type is reused rather than duplicated.
        var existingBindingTask = myWorkspaceBindingTasks.GetValueSafe(workspaceType);
        if (existingBindingTask != null)
        {
          // Rethrows the pending task's failure from a continuation attached to the current task.
          existingBindingTask.ContinueWith(task =>
            {
              if (task.Exception != null)
                throw task.Exception;
            }, TaskContinuationOptions.AttachedToParent);
          return;
        }
  
        // Creation runs off the main thread; if the factory reports failure, an exception is
        // thrown that later reaches the error notification.
        Task<WorkspaceBindingResult> createWorkspaceTask = myThreading.Tasks.StartNew(myLifetime, Scheduling.FreeThreaded, () =>
        {
          if (!workspaceFactory.CreateWorkspace(new[] { myNotificationsSink }, out var workspaceLifetimeDefinition, out var newWorkspace))
            throw new ApplicationException("Failed to create external storage for coverage results");

          return new WorkspaceBindingResult(newWorkspace, workspaceLifetimeDefinition);
        });

        // Runs on the guarded main-thread scheduler, so the field updates below do not race with
        // other main-guard code.
        myWorkspaceBindingTasks[workspaceType] = createWorkspaceTask.ContinueWith(coreTask =>
        {
          // Removed first, so a later request for the same type starts a fresh creation even if
          // this one failed or was cancelled.
          myWorkspaceBindingTasks.Remove(workspaceType);
          if (coreTask.Exception != null)
            throw coreTask.Exception;

          if (coreTask.Result.WorkspaceLifetimeDefinition.IsTerminated)
          {
            throw new OperationCanceledException();
          }

          // For example, if A is requested and then B before A finishes, myLatestWorkspaceType is
          // B, so A's new workspace is terminated and its task cancelled.
          if (myLifetime.IsTerminated || workspaceType != myLatestWorkspaceType)
          {
            coreTask.Result.WorkspaceLifetimeDefinition.Terminate();
            throw new OperationCanceledException();
          }


          myWorkspace = coreTask.Result.Workspace;
          myWorkspaceLifetimeDefinition = coreTask.Result.WorkspaceLifetimeDefinition;
          // Registered before the close action below; lifetime actions run in reverse order, so
          // the fields are cleared only after that action has read myWorkspace.
          myWorkspaceLifetimeDefinition.Lifetime.AddAction(() =>
          {
            myWorkspace = null;
            myWorkspaceLifetimeDefinition = null;
            mySynchronizedWorkspaceLifetime = null;
          });

          // TryExecuteWithWorkspace runs callers' actions through this wrapper's
          // ExecuteIfNotTerminated.
          mySynchronizedWorkspaceLifetime = new SynchronizedLifetime(myWorkspaceLifetimeDefinition.Lifetime);
          myWorkspaceLifetimeDefinition.Lifetime.AddAction(() =>
          {
            if (!myWorkspace.HasCommunicationIssues())
              myBeforeWorkspaceClosed.Fire();
          });

          // The active value is scoped to the synchronized lifetime, so it is dropped when the
          // workspace terminates.
          ActiveWorkspace.SetValue(mySynchronizedWorkspaceLifetime.Lifetime, myWorkspace);
          myBoundToWorkspace.Fire(new BoundToWorkspaceEventArgs(myWorkspace, mySynchronizedWorkspaceLifetime.Lifetime));
        }, CancellationToken.None, TaskContinuationOptions.AttachedToParent, myThreading.Tasks.GuardedMainThreadScheduler);

        // Old errors are cleared before progress is shown for the new binding task.
        myNotificationsSink.ClearErrorsAndWarnings();
        myNotificationsSink.AddOperationNotification("Initializing external storage", myWorkspaceBindingTasks[workspaceType]);

        // Cancellations from superseded or terminated bindings are not reported; any other
        // failure, such as the factory exception above, shows its base message as an error.
        myWorkspaceBindingTasks[workspaceType].ContinueWith(t =>
        {
          if (t.Exception == null)
            return;

          var baseException = t.Exception.GetBaseException();
          if (!(baseException is OperationCanceledException))
            myNotificationsSink.AddErrorNotification(baseException.Message);

        }, TaskContinuationOptions.OnlyOnFaulted);
      });
    }

    public bool TryExecuteWithWorkspace<TWorkspace>(Action<TWorkspace, Lifetime> action)
      where TWorkspace : class, IWorkspace
    {
      // Reads the field once, because termination can set it to null at any time; returns false
      // when nothing is bound.
      var synchronizedWorkspaceLifetime = mySynchronizedWorkspaceLifetime;
      if (synchronizedWorkspaceLifetime == null)
        return false;

      return synchronizedWorkspaceLifetime.ExecuteIfNotTerminated(() =>
      {
        // Returns false when the bound workspace has another type or has communication issues.
        if (!(myWorkspace is TWorkspace tWorkspace) || tWorkspace.HasCommunicationIssues())
          return false;

        action(tWorkspace, synchronizedWorkspaceLifetime.Lifetime);
        return true;
      });
    }

    public void AdviseBoundToWorkspace<TWorkspace>(Lifetime lifetime, Action<TWorkspace, Lifetime> action) where TWorkspace : class, IWorkspace
    {
      // Subscribers receive only bindings whose workspace matches TWorkspace, together with that
      // binding's synchronized lifetime.
      myBoundToWorkspace.Advise(lifetime, args =>
      {
        if (!(args.Workspace is TWorkspace tWorkspace))
          return;

        action(tWorkspace, args.WorkspaceLifetime);
      });
    }

    public override int Priority => 1000;

    /// <summary>
    /// Carries the factory's output from the free-threaded creation task to the main-thread binding
    /// continuation.
    /// </summary>
    private class WorkspaceBindingResult
    {
      public WorkspaceBindingResult(IWorkspace workspace, LifetimeDefinition workspaceLifetimeDefinition)
      {
        Workspace = workspace;
        WorkspaceLifetimeDefinition = workspaceLifetimeDefinition;
      }

      public IWorkspace Workspace { get; }

      public LifetimeDefinition WorkspaceLifetimeDefinition { get; }
    }

    /// <summary>
    /// Payload of the bound signal; WorkspaceLifetime is the synchronized lifetime, not the raw
    /// definition's lifetime.
    /// </summary>
    private class BoundToWorkspaceEventArgs : EventArgs
    {
      public BoundToWorkspaceEventArgs(IWorkspace workspace, Lifetime workspaceLifetime)
      {
        Workspace = workspace;
        WorkspaceLifetime = workspaceLifetime;
      }

      public IWorkspace Workspace { get; }

      public Lifetime WorkspaceLifetime { get; }
    }
  }
}
