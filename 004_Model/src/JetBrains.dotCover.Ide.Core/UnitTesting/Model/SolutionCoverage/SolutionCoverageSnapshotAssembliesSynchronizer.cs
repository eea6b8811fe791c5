/*
 * Keeps the workspace's cumulative coverage snapshot in step with the compiled assemblies of the
 * solution's user projects. While a workspace is bound, every project's output is re-read after
 * solution load, on filter changes, on project-level model changes and when the last running
 * coverage launch stops. A single project is re-read when its build ends. Each pass runs as a task
 * on the cumulative snapshot scheduler, logs its faults and is shown as an operation notification.
 * Output paths are collected under a read lock and handed to the workspace's snapshot updater with
 * the current coverage and attribute filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.changes;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Shared.Tasks;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  /// <summary>
  /// All subscriptions are made in the constructor and are scoped to the bound workspace, not to
  /// the component lifetime.
  /// </summary>
  [SolutionComponent]
  public class SolutionCoverageSnapshotAssembliesSynchronizer
  {
    /// <summary>
    /// Label attached to every synchronization task sent to the notifications sink.
    /// </summary>
    private const string NotificationText = "Synchronizing assemblies data";

    private readonly ILogger myLogger;
    private readonly ISolution mySolution;
    private readonly IContinuousTestingFiltersProvider myFiltersProvider;
    private readonly ISolutionCoverageWorkspaceController myWorkspaceController;
    private readonly ISolutionCoverageNotificationsSink mySolutionCoverageNotificationsSink;
    private readonly ISolutionCoverageThreading mySolutionCoverageThreading;
    private readonly IShellLocks myShellLocks;

    public SolutionCoverageSnapshotAssembliesSynchronizer(
      Lifetime lifetime,
      ILogger logger,
      ISolution solution,
      ISolutionBuilder solutionBuilder,
      IContinuousTestingFiltersProvider filtersProvider,
      ChangeManager changeManager,
      IUnitTestSessionRepository unitTestSessionRepository,
      ISolutionCoverageWorkspaceController workspaceController,
      ISolutionCoverageNotificationsSink solutionCoverageNotificationsSink,
      ISolutionCoverageThreading solutionCoverageThreading,
      ISolutionLoadTasksScheduler solutionLoadTasksScheduler,
      IShellLocks shellLocks)
    {
      myLogger = logger;
      mySolution = solution;
      myFiltersProvider = filtersProvider;
      myWorkspaceController = workspaceController;
      mySolutionCoverageNotificationsSink = solutionCoverageNotificationsSink;
      mySolutionCoverageThreading = solutionCoverageThreading;
      myShellLocks = shellLocks;

      // Runs once per bound workspace; every subscription below uses workspaceLifetime, so all of
      // them end when that workspace is unbound.
      workspaceController.AdviseBoundToWorkspace<IWorkspace>(lifetime, (ws, workspaceLifetime) =>
      {
        // Deferred until solution loading is done so the first full pass sees the loaded project
        // model; it is skipped if the workspace was unbound in the meantime.
        solutionLoadTasksScheduler.EnqueueTask(new SolutionLoadTask(
          "SolutionCoverageSnapshotAssembliesSynchronizer.SolutionLoadTask.AfterDone",
          SolutionLoadTaskKinds.AfterDone, () =>
          {
            if (workspaceLifetime.IsTerminated)
              return;

            filtersProvider.FiltersChanged.Advise(workspaceLifetime, () => ProcessAllSolutionProjects());

            changeManager.Changed2.Advise(workspaceLifetime, args =>
            {
              // Only deltas under the solution root are considered, and opening or closing the
              // solution is ignored here because the post-load task already does the first pass.
              var rootChanges =
                args.ChangeMap.GetChange(solution) as ProjectModelChange;
              if (rootChanges == null || rootChanges.IsOpeningSolution || rootChanges.IsClosingSolution)
                return;

              var synchronizationRequired = false;
              // Only project elements are checked, so file edits inside a project do not resync;
              // any number of flagged projects still results in one full pass.
              rootChanges.VisitDeltasRecursively(change =>
              {
                if (!(change.ProjectModelElement is IProject))
                  return;

                if (change.IsAdded || change.IsRemoved || change.IsPropertiesChanged || change.IsMovedIn||change.IsTargetFrameworkChanged)
                  synchronizationRequired = true;
              });

              if (synchronizationRequired)
                ProcessAllSolutionProjects();
            });

            ProcessAllSolutionProjects();
          }));

        // Holds coverage launches while they are running; each entry is removed when its
        // running-status lifetime ends.
        var runningCoverageLaunches = new CollectionEvents<IUnitTestLaunch>(
          workspaceLifetime, "SolutionCoverageSnapshotAssembliesSynchronizer.RunningCoverageLaunches");

        unitTestSessionRepository.SessionCreated.Advise(workspaceLifetime, session =>
        {
          // The launch subscription ends with whichever ends first, the workspace or the session.
          var intersectedLifetime = Lifetimes.CreateIntersection2(new[] {workspaceLifetime, session.Lifetime});
          session.Launch.WhenNotNull(intersectedLifetime.Lifetime, (launchLifetime, launch) =>
          {
            // Launches from other host providers are not tracked.
            if (launch.HostProvider.ID != CoverageHostProviderConstants.ProviderId)
              return;

            var isRunning = new Property<bool>(launchLifetime,
              "SolutionCoverageSnapshotAssembliesSynchronizer.LaunchIsRunning");
            // Status is a flag set, so isRunning is true whenever the Running flag is present
            // alongside any other flags.
            launch.Status.FlowInto(launchLifetime, isRunning, status =>
              status.HasFlag(UnitTestLaunchStatus.Running));

            // Each time isRunning turns true the launch is added for that running span, so a
            // launch that stops and starts again is tracked again.
            isRunning.WhenTrue(launchLifetime, runningStatusLifetime =>
              runningCoverageLaunches.Add(runningStatusLifetime, launch));
          });
        });

        // Only a change to empty triggers a pass: with two coverage launches running, the first
        // stopping leaves one entry and does nothing, the second stopping triggers the full pass.
        var isRunningStatusEmpty = runningCoverageLaunches.CreateIsEmpty(workspaceLifetime);
        isRunningStatusEmpty.Change.Advise_NoAcknowledgement(workspaceLifetime, args =>
        {
          if (args.New)
            ProcessAllSolutionProjects();
        });

        // For each running build, every project in it is watched and re-read on its own once its
        // build state reaches Ended.
        solutionBuilder.RunningRequest.ForEachValue_NotNull(workspaceLifetime, (buildLifetime, buildRequest) =>
          buildRequest.Projects.ForEachItemFreeThreaded(buildLifetime,
            (projectBuildLifetime, projectBuildRequest) =>
              projectBuildRequest.State.When(projectBuildLifetime, BuildRunState.Ended,
                c => ProcessSingleProject(projectBuildRequest.Project))));
      });
    }

    /// <summary>
    /// Passes false, so modules not among this project's outputs stay in the snapshot, and a
    /// project with no existing output file causes no update.
    /// </summary>
    private void ProcessSingleProject(IProject project)
    {
      var projectTask = myShellLocks.Tasks.Factory.StartNew(() =>
        {
          ProcessProjects(new[] {project}, false);
        },
        CancellationToken.None, TaskCreationOptions.None,
        mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler);
      // Faults are only logged; the task is not awaited by the caller.
      projectTask.ContinueWith(
        t => { myLogger.LogAggregatedException(t.Exception); },
        TaskContinuationOptions.OnlyOnFaulted);

      mySolutionCoverageNotificationsSink.AddOperationNotification(NotificationText, projectTask);
    }

    /// <summary>
    /// Passes true, so the updater may drop old modules no longer matched by current outputs; this
    /// runs even when no output file exists, which lets stale modules be cleared.
    /// </summary>
    private void ProcessAllSolutionProjects()
    {
      var projectsTasks = myShellLocks.Tasks.Factory.StartNew(() =>
        {
          IEnumerable<IProject> projects;
          // The project list is materialized inside the read lock, so processing afterwards does
          // not hold it.
          using (myShellLocks.UsingReadLock())
            projects = mySolution.GetAllProjects().ToList();
          ProcessProjects(projects, true);
        },
        CancellationToken.None, TaskCreationOptions.None,
        mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler);
      projectsTasks.ContinueWith(
        t => { myLogger.LogAggregatedException(t.Exception); },
        TaskContinuationOptions.OnlyOnFaulted);

      mySolutionCoverageNotificationsSink.AddOperationNotification(NotificationText, projectsTasks);
    }
    
    private void ProcessProjects(IEnumerable<IProject> projects, bool removeUnmatchedOldModules)
    {
      var outputFiles = GetProjectsOutputFiles(projects);

      // Nothing to add and no removal requested means the workspace is not touched.
      if (outputFiles.IsEmpty() && !removeUnmatchedOldModules)
        return;

      myWorkspaceController.TryExecuteWithWorkspace<IWorkspace>((workspace, workspaceLifetime) =>
      {
        var snapshotUpdater = workspace.GetComponent<ICumulativeSnapshotUpdater>();
        var progressTracker = workspace.GetComponent<IWorkspaceProgressTracker>();

        // The progress entry is removed through removeProgress when the workspace lifetime ends.
        var progressId = progressTracker.CreateProgressId(out var removeProgress);
        workspaceLifetime.AddAction(removeProgress);

        var updateTask = snapshotUpdater.AddDataFromAssembliesAsync(
            progressId,
            outputFiles.Select(f => f.FullPath).ToList(),
            myFiltersProvider.GetCoverageFilters(),
            myFiltersProvider.GetAttributeFilters(),
            removeUnmatchedOldModules);
        updateTask.AttachToParentWithExceptionPropagation();
      });
    }

    /// <summary>
    /// Keeps valid projects from the user view, maps each to its output for the current target
    /// framework and drops paths whose file does not exist, such as unbuilt projects; the list is
    /// materialized before the lock is released.
    /// </summary>
    protected virtual IReadOnlyCollection<FileSystemPath> GetProjectsOutputFiles(IEnumerable<IProject> projects)
    {
      using (myShellLocks.UsingReadLock())
      {
        return projects
          .Where(p => p.IsValid() && p.IsProjectFromUserView())
          .Select(project => project.GetOutputFilePath(project.GetCurrentTargetFrameworkId()))
          .Where(outputFilePath => outputFilePath.ExistsFile).ToList();

      }
    }
  }
}
