/*
 * Links the solution-coverage workspace to the Rider protocol model behind the coverage browser.
 * The constructor publishes the id of the open solution-coverage workspace and clears it when that
 * workspace ends. It forwards activation requests and derives a busy flag from the number of
 * running operation notifications. It also binds the save and drop handlers. For each open
 * snapshot and each statistics type chosen in the model, WhenStatisticsTypeIs tells the snapshot's
 * tree configurator what to show: the overall total, the active session's total, or the elements
 * selected in that session. SaveData and DropData run their workspace operation through a
 * main-thread task executor with progress, and return an error message or null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Application.UI.Controls.FileSystem;
using JetBrains.Application.UI.Progress;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Interactive.Core;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;
using JetBrains.dotCover.Workspace.Contract.SnapshotCore;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;
using JetBrains.Platform.RdFramework;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.Host.Features.UnitTesting;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.UnitTesting.SolutionCoverage
{
  [SolutionComponent]
  internal class RiderSolutionCoverageBrowserPresenter
  {
    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly ISolutionCoverageWorkspaceController myWorkspaceController;
    private readonly ISolutionCoverageNotificationsSink myNotificationsSink;
    private readonly ISolutionCoverageAnalyzableElementsProvider myAnalyzableElementsProvider;
    private readonly RiderUnitTestSessionConductor myUnitTestSessionConductor;
    private readonly IUnitTestElementCriterionEvaluator myUnitTestElementCriterionEvaluator;
    private readonly ICommonFileDialogs myCommonFileDialogs;
    private readonly UITaskExecutorSwitchingImplementation myUITaskExecutor;
    private readonly IShellLocks myShellLocks;

    public RiderSolutionCoverageBrowserPresenter(
      Lifetime lifetime,
      ILogger logger,
      SolutionModel solutionModel,
      IWorkspacesRegistry workspacesRegistry,
      ISolutionCoverageWorkspaceController workspaceController,
      ISolutionCoverageBrowserActivator activator,
      ISolutionCoverageNotificationsSink notificationsSink,
      ISolutionCoverageAnalyzableElementsProvider analyzableElementsProvider,
      RiderUnitTestSessionConductor unitTestSessionConductor,
      IUnitTestElementCriterionEvaluator unitTestElementCriterionEvaluator,
      ICommonFileDialogs commonFileDialogs,
      UITaskExecutorSwitchingImplementation uiTaskExecutor,
      IShellLocks shellLocks)
    {
      myLifetime = lifetime;
      myLogger = logger;
      myWorkspaceController = workspaceController;
      myNotificationsSink = notificationsSink;
      myAnalyzableElementsProvider = analyzableElementsProvider;
      myUnitTestSessionConductor = unitTestSessionConductor;
      myUnitTestElementCriterionEvaluator = unitTestElementCriterionEvaluator;
      myCommonFileDialogs = commonFileDialogs;
      myUITaskExecutor = uiTaskExecutor;
      myShellLocks = shellLocks;
      DotCoverModel dotCoverModel = solutionModel.GetCurrentSolution().GetDotCoverModel();
      // The id is cleared up front, so the model shows no workspace until a matching one appears.
      dotCoverModel.SolutionCoverageBrowser.WorkspaceId.Value = null;
      workspacesRegistry.Workspaces.View(lifetime, (workspaceLifetime, workspace) =>
      {
        // Workspaces that are not solution-coverage workspaces are ignored and leave the id
        // untouched.
        if (!workspace.GetComponent<IWorkspaceContext>().IsSolutionCoverageWorkspace())
          return;
        dotCoverModel.SolutionCoverageBrowser.WorkspaceId.Value = workspace.GetComponent<WorkspaceId>().ToString();
        // The id is reset when the workspace's lifetime ends, so it never names a closed
        // workspace.
        workspaceLifetime.AddAction(() => dotCoverModel.SolutionCoverageBrowser.WorkspaceId.Value = null);
        // Lifetimes nest here. Each snapshot container and each statistics-type value gets its own
        // lifetime, so switching the type or replacing the snapshot ends the subscriptions made by
        // the previous WhenStatisticsTypeIs call.
        workspace.SnapshotContainer.WhenNotNull(workspaceLifetime, (snapshotLifetime, snapshotContainer) => dotCoverModel.SolutionCoverageBrowser.StatisticsType.View(snapshotLifetime, (typeLifetime, type) => WhenStatisticsTypeIs(type, typeLifetime, snapshotContainer)));
      });
      // ExecuteOrQueue fires the protocol signal right away when it can and otherwise queues it.
      // Nothing is fired once the component lifetime ends.
      activator.ActivationRequested.Advise(lifetime, () => myShellLocks.ExecuteOrQueue(lifetime, "RiderSolutionCoverageBrowserPresenter.ActivationRequested", () => dotCoverModel.SolutionCoverageBrowser.ActivationRequested.Fire(RdVoid.Instance)));
      // This counts operation notifications that are still alive. For example, two running
      // operations give 2 and IsBusy is true; when both notification lifetimes end, the count
      // returns to 0 and IsBusy becomes false.
      Property<int> operationsCount = new Property<int>(lifetime, "RiderSolutionCoverageBrowserPresenter.OperationsCount");
      notificationsSink.Notifications.ForEachItem<Pair<NotificationType, string>>(lifetime, (notificationLifetime, notification) =>
      {
        if (notification.First != NotificationType.Operation)
          return;
        ++operationsCount.Value;
        // The decrement is tied to the notification's own lifetime, so the counter stays balanced
        // however the notification is removed.
        notificationLifetime.AddAction(() => --operationsCount.Value);
      });
      operationsCount.ForEachValue(lifetime, (Lifetime _, int count) => dotCoverModel.SolutionCoverageBrowser.IsBusy.Value = count > 0);
      // Both handlers return null on success and an error message string otherwise.
      dotCoverModel.SolutionCoverageBrowser.SaveData.Set(_ => SaveData());
      dotCoverModel.SolutionCoverageBrowser.DropData.Set(_ => DropData());
    }

    private string SaveData()
    {
      // The save dialog offers only .dcvr files.
      ChooseFileType[] fileFilter = ChooseFileType.Add(".dcvr", "dotCover files");
      FileSystemPath filePath = myCommonFileDialogs.BrowseForSaveFile("Save Coverage Snapshot As", fileFilter);
      // If the user cancels the dialog, the path is empty and null is returned, so cancelling
      // raises no error.
      if (filePath.IsNullOrEmpty())
        return null;
      string errorMessage = null;
      // TryExecuteWithWorkspace returns false when there is no workspace, which gives the
      // "External storage not found" message. Errors inside the callbacks are written to the
      // captured errorMessage, which is what this method returns.
      if (!myWorkspaceController.TryExecuteWithWorkspace<Workspace.IWorkspace>((workspace, workspaceLifetime) =>
      {
        ILightContainer snapshotContainer = workspace.SnapshotContainer.Value;
        if (snapshotContainer == null)
        {
          errorMessage = "Snapshot is not open";
        }
        else
        {
          IWorkspaceProgressTracker progressTracker = workspace.GetComponent<IWorkspaceProgressTracker>();
          ISnapshotSaver snapshotSaver = snapshotContainer.GetComponent<ISnapshotSaver>();
          // Saving is not cancelable, unlike dropping data below.
          myUITaskExecutor.CreateExecutor(TaskThreadAffinity.MAIN_THREAD, null).ExecuteTask("Saving snapshot", TaskCancelable.No, progress =>
          {
            try
            {
              // The transient lifetime is a child of the component lifetime. It keeps the progress
              // id alive only until the save finishes and the using block disposes it.
              using (TransientLifetime lifetime = new TransientLifetime(myLifetime, null))
              {
                ProgressId progressId = progressTracker.CreateProgressId(lifetime, progress);
                // Wait blocks until the save completes and wraps any fault in an
                // AggregateException, which is why that case is caught separately.
                snapshotSaver.SaveSnapshotAsync(filePath.FullPath, progressId).Wait();
              }
            }
            catch (AggregateException ex)
            {
              // Both catch branches log the exception and turn it into the message shown to the
              // user.
              myLogger.LogAggregatedException(ex, true);
              errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(ex);
            }
            catch (Exception ex)
            {
              myLogger.LogExceptionSilently(ex);
              errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(ex);
            }
          });
        }
      }))
        errorMessage = "External storage not found";
      return errorMessage;
    }

    private string DropData()
    {
      string errorMessage = null;
      if (!myWorkspaceController.TryExecuteWithWorkspace<Workspace.IWorkspace>((workspace, workspaceLifetime) =>
      {
        // Unlike SaveData, this does not check for an open snapshot; it works only through
        // workspace-level components.
        IWorkspaceProgressTracker progressTracker = workspace.GetComponent<IWorkspaceProgressTracker>();
        ICumulativeSnapshotUpdater snapshotUpdater = workspace.GetComponent<ICumulativeSnapshotUpdater>();
        // Dropping data is cancelable from the progress UI.
        myUITaskExecutor.CreateExecutor(TaskThreadAffinity.MAIN_THREAD, null).ExecuteTask("Dropping coverage data", TaskCancelable.Yes, progress =>
        {
          try
          {
            using (TransientLifetime lifetime = new TransientLifetime(myLifetime, null))
            {
              ProgressId progressId = progressTracker.CreateProgressId(lifetime, progress);
              // Clears the accumulated coverage data and blocks until that finishes, so errors
              // land in the catch blocks below.
              snapshotUpdater.ClearAsync(progressId).Wait();
            }
          }
          catch (AggregateException ex)
          {
            myLogger.LogAggregatedException(ex, true);
            errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(ex);
          }
          catch (Exception ex)
          {
            myLogger.LogExceptionSilently(ex);
            errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(ex);
          }
        });
      }))
        errorMessage = "External storage not found";
      return errorMessage;
    }

    /// <summary>
    /// Applies one statistics type to a snapshot's coverage tree. Every subscription made here is
    /// bound to statisticsTypeLifetime, so it ends when the type changes or the snapshot goes away.
    /// </summary>
    private void WhenStatisticsTypeIs(
      RdDotCoverCoverageTreeStatisticsType statisticsType,
      Lifetime statisticsTypeLifetime,
      ILightContainer snapshotContainer)
    {
      IUnitTestsCoverageTreeConfigurator configurator = snapshotContainer.GetComponent<IUnitTestsCoverageTreeConfigurator>();
      switch (statisticsType)
      {
        case RdDotCoverCoverageTreeStatisticsType.ByTotal:
          // Configurator calls are fire-and-forget. OnlyOnFaulted means failures are only logged,
          // and successes do nothing further.
          configurator.SetTotalGroupAsActiveAsync().ContinueWith(t => myLogger.LogAggregatedException(t.Exception, false), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
          break;
        default:
          // Every other type depends on the active session, so it is re-applied each time the
          // active session changes.
          myUnitTestSessionConductor.ActiveSession.ForEachValue(statisticsTypeLifetime, (activeSessionLifetime, sessionViewModel) =>
          {
            // If there is no session, or it is not a Rider session descriptor, the configurator is
            // called with a null session id.
            if (!(sessionViewModel is RiderUnitTestSessionDescriptor riderSessionViewModel))
            {
              configurator.SetUnitTestSessionTotalGroupAsActiveAsync(null).ContinueWith(t => myLogger.LogAggregatedException(t.Exception, false), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            }
            else
            {
              // Inside a Rider session, ByUnitTestSession shows that session's total. Any other
              // non-total type falls through to tracking the selection.
              switch (statisticsType)
              {
                case RdDotCoverCoverageTreeStatisticsType.ByUnitTestSession:
                  configurator.SetUnitTestSessionTotalGroupAsActiveAsync(sessionViewModel.Session.Id).ContinueWith(t => myLogger.LogAggregatedException(t.Exception, false), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                  break;
                default:
                  // The session's selection is mirrored into a local property owned by the
                  // active-session lifetime.
                  Property<RdUnitTestSelection> selectionProperty = new Property<RdUnitTestSelection>(activeSessionLifetime, "RiderSolutionCoverageBrowserPresenter.Selection");
                  riderSessionViewModel.RdSession.Selection.FlowInto<RdUnitTestSelection>(activeSessionLifetime, selectionProperty);
                  // The debounced copy starts with the current selection, so the first evaluation
                  // does not wait for the grouping delay.
                  Property<RdUnitTestSelection> rarelyChangingSelection = new Property<RdUnitTestSelection>(activeSessionLifetime, "RiderSolutionCoverageBrowserPresenter.RarelyChangingSelection", selectionProperty.Value);
                  // Selection changes are grouped over 200 ms. For example, clicking through five
                  // tests within that window should trigger one recalculation, not five.
                  GroupingEvent groupingEvent = myShellLocks.CreateGroupingEvent(activeSessionLifetime, "RiderSolutionCoverageBrowserPresenter.SelectionChanged", TimeSpan.FromMilliseconds(200.0), null);
                  selectionProperty.FlowIntoViaGroupingEvent<RdUnitTestSelection>(activeSessionLifetime, rarelyChangingSelection, groupingEvent, true);
                  rarelyChangingSelection.ForEachValue<RdUnitTestSelection>(activeSessionLifetime, (selectionLifetime, selection) =>
                  {
                    // An empty selection sets an empty list of active elements.
                    if (selection == null)
                    {
                      configurator.SetActiveElementsAsync(sessionViewModel.Session.Id, CustomEnumerable.Empty<UnitTestPersistentElementId>()).ContinueWith(t => myLogger.LogAggregatedException(t.Exception, false), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                    }
                    else
                    {
                      // Turning the selection into analyzable element ids runs free-threaded and
                      // is tied to the selection's lifetime. It uses the session's current status
                      // filter.
                      System.Threading.Tasks.Task task = myShellLocks.Tasks.StartNew<IReadOnlyCollection<UnitTestPersistentElementId>>(selectionLifetime, Scheduling.FreeThreaded, () =>
                      {
                        UnitTestElements unitTestElements = myUnitTestSessionConductor.SelectionToElements(selection, riderSessionViewModel.Session, riderSessionViewModel.GetStatusFilter());
                        IEnumerable<IUnitTestElement> elements = unitTestElements.Evaluate(myUnitTestElementCriterionEvaluator);
                        return myAnalyzableElementsProvider.GetAnalyzableElementIds(elements);
                      }).ContinueWith<System.Threading.Tasks.Task>(t =>
                      {
                        // Rethrowing makes the continuation fault. If a newer selection has
                        // already ended this one's lifetime, the work is cancelled so stale
                        // results cannot overwrite it.
                        if (t.Exception != null)
                          throw t.Exception;
                        if (selectionLifetime.IsTerminated)
                          throw new OperationCanceledException();
                        return configurator.SetActiveElementsAsync(sessionViewModel.Session.Id, t.Result.ToCustomEnumerable<UnitTestPersistentElementId>());
                      }).Unwrap();
                      task.ContinueWith(t => myLogger.LogAggregatedException(t.Exception, false), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                      // The task is registered with the notifications sink, whose operation
                      // notifications the constructor counts to set IsBusy while it runs.
                      myNotificationsSink.AddOperationNotification("Updating counters", task);
                    }
                  });
                  break;
              }
            }
          });
          break;
      }
    }
  }
}
