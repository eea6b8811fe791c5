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
      this.myLifetime = lifetime;
      this.myLogger = logger;
      this.myWorkspaceController = workspaceController;
      this.myNotificationsSink = notificationsSink;
      this.myAnalyzableElementsProvider = analyzableElementsProvider;
      this.myUnitTestSessionConductor = unitTestSessionConductor;
      this.myUnitTestElementCriterionEvaluator = unitTestElementCriterionEvaluator;
      this.myCommonFileDialogs = commonFileDialogs;
      this.myUITaskExecutor = uiTaskExecutor;
      this.myShellLocks = shellLocks;
      DotCoverModel dotCoverModel = solutionModel.GetCurrentSolution().GetDotCoverModel();
      dotCoverModel.SolutionCoverageBrowser.WorkspaceId.Value = (string) null;
      workspacesRegistry.Workspaces.View(lifetime, (Action<Lifetime, Workspace.IWorkspace>) ((workspaceLifetime, workspace) =>
      {
        if (!workspace.GetComponent<IWorkspaceContext>().IsSolutionCoverageWorkspace())
          return;
        dotCoverModel.SolutionCoverageBrowser.WorkspaceId.Value = workspace.GetComponent<WorkspaceId>().ToString();
        workspaceLifetime.AddAction((Action) (() => dotCoverModel.SolutionCoverageBrowser.WorkspaceId.Value = (string) null));
        workspace.SnapshotContainer.WhenNotNull(workspaceLifetime, (Action<Lifetime, ILightContainer>) ((snapshotLifetime, snapshotContainer) => dotCoverModel.SolutionCoverageBrowser.StatisticsType.View(snapshotLifetime, (Action<Lifetime, RdDotCoverCoverageTreeStatisticsType>) ((typeLifetime, type) => this.WhenStatisticsTypeIs(type, typeLifetime, snapshotContainer)))));
      }));
      activator.ActivationRequested.Advise(lifetime, (Action) (() => this.myShellLocks.ExecuteOrQueue(lifetime, "RiderSolutionCoverageBrowserPresenter.ActivationRequested", (Action) (() => dotCoverModel.SolutionCoverageBrowser.ActivationRequested.Fire(RdVoid.Instance)))));
      Property<int> operationsCount = new Property<int>(lifetime, "RiderSolutionCoverageBrowserPresenter.OperationsCount");
      notificationsSink.Notifications.ForEachItem<Pair<NotificationType, string>>(lifetime, (Action<Lifetime, Pair<NotificationType, string>>) ((notificationLifetime, notification) =>
      {
        if (notification.First != NotificationType.Operation)
          return;
        ++operationsCount.Value;
        notificationLifetime.AddAction((Action) (() => --operationsCount.Value));
      }));
      operationsCount.ForEachValue(lifetime, (Action<Lifetime, int>) ((Lifetime _, int count) => dotCoverModel.SolutionCoverageBrowser.IsBusy.Value = count > 0));
      dotCoverModel.SolutionCoverageBrowser.SaveData.Set((Func<RdVoid, string>) (_ => this.SaveData()));
      dotCoverModel.SolutionCoverageBrowser.DropData.Set((Func<RdVoid, string>) (_ => this.DropData()));
    }

    private string SaveData()
    {
      ChooseFileType[] fileFilter = ChooseFileType.Add(".dcvr", "dotCover files");
      FileSystemPath filePath = this.myCommonFileDialogs.BrowseForSaveFile("Save Coverage Snapshot As", fileFilter);
      if (filePath.IsNullOrEmpty())
        return (string) null;
      string errorMessage = (string) null;
      if (!this.myWorkspaceController.TryExecuteWithWorkspace<Workspace.IWorkspace>((Action<Workspace.IWorkspace, Lifetime>) ((workspace, workspaceLifetime) =>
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
          this.myUITaskExecutor.CreateExecutor(TaskThreadAffinity.MAIN_THREAD, (IWin32Window) null).ExecuteTask("Saving snapshot", TaskCancelable.No, (Action<IProgressIndicator>) (progress =>
          {
            try
            {
              using (TransientLifetime lifetime = new TransientLifetime(this.myLifetime, (string) null))
              {
                ProgressId progressId = progressTracker.CreateProgressId(lifetime, progress);
                snapshotSaver.SaveSnapshotAsync(filePath.FullPath, progressId).Wait();
              }
            }
            catch (AggregateException ex)
            {
              this.myLogger.LogAggregatedException(ex, true);
              errorMessage = ErrorsProcessingHelper.GetErrorMessageByException((Exception) ex);
            }
            catch (Exception ex)
            {
              this.myLogger.LogExceptionSilently(ex);
              errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(ex);
            }
          }));
        }
      })))
        errorMessage = "External storage not found";
      return errorMessage;
    }

    private string DropData()
    {
      string errorMessage = (string) null;
      if (!this.myWorkspaceController.TryExecuteWithWorkspace<Workspace.IWorkspace>((Action<Workspace.IWorkspace, Lifetime>) ((workspace, workspaceLifetime) =>
      {
        IWorkspaceProgressTracker progressTracker = workspace.GetComponent<IWorkspaceProgressTracker>();
        ICumulativeSnapshotUpdater snapshotUpdater = workspace.GetComponent<ICumulativeSnapshotUpdater>();
        this.myUITaskExecutor.CreateExecutor(TaskThreadAffinity.MAIN_THREAD, (IWin32Window) null).ExecuteTask("Dropping coverage data", TaskCancelable.Yes, (Action<IProgressIndicator>) (progress =>
        {
          try
          {
            using (TransientLifetime lifetime = new TransientLifetime(this.myLifetime, (string) null))
            {
              ProgressId progressId = progressTracker.CreateProgressId(lifetime, progress);
              snapshotUpdater.ClearAsync(progressId).Wait();
            }
          }
          catch (AggregateException ex)
          {
            this.myLogger.LogAggregatedException(ex, true);
            errorMessage = ErrorsProcessingHelper.GetErrorMessageByException((Exception) ex);
          }
          catch (Exception ex)
          {
            this.myLogger.LogExceptionSilently(ex);
            errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(ex);
          }
        }));
      })))
        errorMessage = "External storage not found";
      return errorMessage;
    }

    private void WhenStatisticsTypeIs(
      RdDotCoverCoverageTreeStatisticsType statisticsType,
      Lifetime statisticsTypeLifetime,
      ILightContainer snapshotContainer)
    {
      IUnitTestsCoverageTreeConfigurator configurator = snapshotContainer.GetComponent<IUnitTestsCoverageTreeConfigurator>();
      switch (statisticsType)
      {
        case RdDotCoverCoverageTreeStatisticsType.ByTotal:
          configurator.SetTotalGroupAsActiveAsync().ContinueWith((Action<System.Threading.Tasks.Task>) (t => this.myLogger.LogAggregatedException(t.Exception, false)), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
          break;
        default:
          this.myUnitTestSessionConductor.ActiveSession.ForEachValue(statisticsTypeLifetime, (Action<Lifetime, IUnitTestSessionTreeViewModelBase>) ((activeSessionLifetime, sessionViewModel) =>
          {
            if (!(sessionViewModel is RiderUnitTestSessionDescriptor riderSessionViewModel))
            {
              configurator.SetUnitTestSessionTotalGroupAsActiveAsync((string) null).ContinueWith((Action<System.Threading.Tasks.Task>) (t => this.myLogger.LogAggregatedException(t.Exception, false)), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            }
            else
            {
              switch (statisticsType)
              {
                case RdDotCoverCoverageTreeStatisticsType.ByUnitTestSession:
                  configurator.SetUnitTestSessionTotalGroupAsActiveAsync(sessionViewModel.Session.Id).ContinueWith((Action<System.Threading.Tasks.Task>) (t => this.myLogger.LogAggregatedException(t.Exception, false)), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                  break;
                default:
                  Property<RdUnitTestSelection> selectionProperty = new Property<RdUnitTestSelection>(activeSessionLifetime, "RiderSolutionCoverageBrowserPresenter.Selection");
                  riderSessionViewModel.RdSession.Selection.FlowInto<RdUnitTestSelection>(activeSessionLifetime, (IProperty<RdUnitTestSelection>) selectionProperty);
                  Property<RdUnitTestSelection> rarelyChangingSelection = new Property<RdUnitTestSelection>(activeSessionLifetime, "RiderSolutionCoverageBrowserPresenter.RarelyChangingSelection", selectionProperty.Value);
                  GroupingEvent groupingEvent = this.myShellLocks.CreateGroupingEvent(activeSessionLifetime, "RiderSolutionCoverageBrowserPresenter.SelectionChanged", TimeSpan.FromMilliseconds(200.0), (Action) null);
                  selectionProperty.FlowIntoViaGroupingEvent<RdUnitTestSelection>(activeSessionLifetime, (IProperty<RdUnitTestSelection>) rarelyChangingSelection, groupingEvent, true);
                  rarelyChangingSelection.ForEachValue<RdUnitTestSelection>(activeSessionLifetime, (Action<Lifetime, RdUnitTestSelection>) ((selectionLifetime, selection) =>
                  {
                    if (selection == null)
                    {
                      configurator.SetActiveElementsAsync(sessionViewModel.Session.Id, CustomEnumerable.Empty<UnitTestPersistentElementId>()).ContinueWith((Action<System.Threading.Tasks.Task>) (t => this.myLogger.LogAggregatedException(t.Exception, false)), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                    }
                    else
                    {
                      System.Threading.Tasks.Task task = this.myShellLocks.Tasks.StartNew<IReadOnlyCollection<UnitTestPersistentElementId>>(selectionLifetime, Scheduling.FreeThreaded, (Func<IReadOnlyCollection<UnitTestPersistentElementId>>) (() =>
                      {
                        UnitTestElements unitTestElements = this.myUnitTestSessionConductor.SelectionToElements(selection, riderSessionViewModel.Session, riderSessionViewModel.GetStatusFilter());
                        IEnumerable<IUnitTestElement> elements = unitTestElements.Evaluate(this.myUnitTestElementCriterionEvaluator);
                        return this.myAnalyzableElementsProvider.GetAnalyzableElementIds(elements);
                      })).ContinueWith<System.Threading.Tasks.Task>((Func<System.Threading.Tasks.Task<IReadOnlyCollection<UnitTestPersistentElementId>>, System.Threading.Tasks.Task>) (t =>
                      {
                        if (t.Exception != null)
                          throw t.Exception;
                        if (selectionLifetime.IsTerminated)
                          throw new OperationCanceledException();
                        return configurator.SetActiveElementsAsync(sessionViewModel.Session.Id, t.Result.ToCustomEnumerable<UnitTestPersistentElementId>());
                      })).Unwrap();
                      task.ContinueWith((Action<System.Threading.Tasks.Task>) (t => this.myLogger.LogAggregatedException(t.Exception, false)), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                      this.myNotificationsSink.AddOperationNotification("Updating counters", task);
                    }
                  }));
                  break;
              }
            }
          }));
          break;
      }
    }
  }
}
