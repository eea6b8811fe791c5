/*
 * Keeps the bound workspace's cumulative coverage snapshot in step with unit test sessions,
 * dropping data for removed elements and destroyed sessions. Once sessions are loaded, it also
 * hands the updater the ids of every loaded session. Each event queues a task on the shared
 * single-threaded cumulative snapshot scheduler, so these updates never run at the same time. Each
 * task does its work only through TryExecuteWithWorkspace, and its faults are logged rather than
 * rethrown. Loaded sessions wait in a property, so the clean-up runs whether loading or workspace
 * binding happens first.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Shared.Tasks;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageSnapshotElementsSynchronizer
  {
    private readonly ILogger myLogger;
    private readonly ISolutionCoverageWorkspaceController myWorkspaceController;
    private readonly ISolutionCoverageNotificationsSink mySolutionCoverageNotificationsSink;
    private readonly ISolutionCoverageThreading mySolutionCoverageThreading;
    private readonly IThreading myThreading;

    public SolutionCoverageSnapshotElementsSynchronizer(Lifetime lifetime,
      ILogger logger,
      IUnitTestSessionRepository unitTestSessionRepository,
      ISolutionCoverageWorkspaceController workspaceController,
      ISolutionCoverageNotificationsSink solutionCoverageNotificationsSink,
      ISolutionCoverageThreading solutionCoverageThreading,
      IThreading threading
      )
    {
      myLogger = logger;
      myWorkspaceController = workspaceController;
      mySolutionCoverageNotificationsSink = solutionCoverageNotificationsSink;
      mySolutionCoverageThreading = solutionCoverageThreading;
      myThreading = threading;

      unitTestSessionRepository.SessionCreated.Advise(lifetime, OnSessionCreated);
      unitTestSessionRepository.SessionDestroyed.Advise(lifetime, OnSessionDestroyed);

      // Holds the last session list from SessionsLoaded and stays null until that event fires.
      var loadedSessions = new Property<IEnumerable<IUnitTestSession>>(lifetime, "SolutionCoverageSnapshotElementsSynchronizer.LoadedSessions");
      unitTestSessionRepository.SessionsLoaded.Advise(lifetime, sessions => { loadedSessions.Value = sessions; });

      workspaceController.AdviseBoundToWorkspace<IWorkspace>(lifetime, (_, workspaceLifetime) =>
      {
        // Scoped to this workspace binding, so the clean-up runs against the known list once both
        // a list and a workspace exist.
        loadedSessions.WhenNotNull(workspaceLifetime, (lt, sessions) => OnSessionsLoaded(sessions));
      });
    }

    private void OnSessionsLoaded(IEnumerable<IUnitTestSession> sessions)
    {
      // The outer task only reaches the workspace through the controller; the snapshot work itself
      // is done by the workspace's updater.
      var task = myThreading.Tasks.Factory.StartNew(() => myWorkspaceController.TryExecuteWithWorkspace<IWorkspace>((workspace, workspaceLifetime) =>
      {
        var cumulativeSnapshotUpdater = workspace.GetComponent<ICumulativeSnapshotUpdater>();
        // The updater's task is attached to the outer task, so the notification below and the
        // fault logging cover it too.
        cumulativeSnapshotUpdater.RemoveInvalidSessionsDataAsync(NullProgressId.Instance, sessions.Select(s => s.Id).ToList()).AttachToParentWithExceptionPropagation();
      }), CancellationToken.None, TaskCreationOptions.None, mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler);

      // Logs faults only; a successful run leaves no trace here.
      task.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);

      mySolutionCoverageNotificationsSink.AddOperationNotification("Synchronizing unit test sessions data", task);
    }

    private void OnSessionCreated(IUnitTestSession session)
    {
      // Subscribes for the session's lifetime only, so the handler is detached when the session
      // ends.
      session.Lifetime.AddBracket(() => session.Elements.CollectionChanged += OnElementsCollectionChanged, () => session.Elements.CollectionChanged -= OnElementsCollectionChanged);

      // A local function so the handler captures session. myLogger.Catch stops exceptions from
      // escaping into the collection's event raise.
      void OnElementsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args) => myLogger.Catch(() =>
      {
        // Add events carry no OldItems and Reset carries none either, so neither reaches the
        // snapshot. Remove, Replace and Move all carry OldItems and are sent on as removals.
        if(args.OldItems == null || args.OldItems.Count == 0)
          return;

        // If an old item is not an IUnitTestElement, Cast throws, and myLogger.Catch handles that
        // throw.
        var removedElementIds = args.OldItems.Cast<IUnitTestElement>().Select(e => e.Id.ToPersistent()).ToList();

        if(removedElementIds.Count == 0)
          return;

        OnSessionElementsRemoved(session.Id, removedElementIds);
      });
    }

    /// <summary>
    /// Unlike OnSessionsLoaded, the updater's task is not attached to the outer task. It gets its
    /// own fault logging and shows no notification.
    /// </summary>
    private void OnSessionElementsRemoved(string sessionId, IReadOnlyCollection<UnitTestPersistentElementId> removedElementIds)
    {
      var task = myThreading.Tasks.Factory.StartNew(() => myWorkspaceController.TryExecuteWithWorkspace<IWorkspace>((workspace, workspaceLifetime) =>
      {
        var cumulativeSnapshotUpdater = workspace.GetComponent<ICumulativeSnapshotUpdater>();
        var operationTask = cumulativeSnapshotUpdater.RemoveElementsDataAsync(NullProgressId.Instance, sessionId, removedElementIds);
        operationTask.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
      }), CancellationToken.None, TaskCreationOptions.None, mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler);

      // Catches faults thrown while queuing the removal itself, such as failures in
      // TryExecuteWithWorkspace or GetComponent.
      task.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Drops all snapshot data for the destroyed session. session.Id is read when the queued work
    /// runs, after the destroy event has passed.
    /// </summary>
    private void OnSessionDestroyed(IUnitTestSession session)
    {
      var task = myThreading.Tasks.Factory.StartNew(() => myWorkspaceController.TryExecuteWithWorkspace<IWorkspace>((workspace, workspaceLifetime) =>
      {
        var cumulativeSnapshotUpdater = workspace.GetComponent<ICumulativeSnapshotUpdater>();
        var operationTask = cumulativeSnapshotUpdater.RemoveSessionDataAsync(NullProgressId.Instance, session.Id);
        operationTask.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
      }), CancellationToken.None, TaskCreationOptions.None, mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler);

      task.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }
  }
}
