using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
    [SolutionComponent]
    public class SolutionCoverageDocumentChangesTrackingController
    {
        public SolutionCoverageDocumentChangesTrackingController(
            Lifetime lifetime,
            ISolutionCoverageDocumentChangesTracker documentChangesTracker,
            ISolutionBuilder solutionBuilder,
            ISolutionCoverageWorkspaceController workspaceController,
            ISolutionCoverageThreading solutionCoverageThreading,
            IThreading threading)
        {
            // Tracking lasts for the whole solution lifetime.
            documentChangesTracker.StartTracking(lifetime);

            solutionBuilder.RunningRequest.WhenNotNull(lifetime, (buildRequestLifetime, buildRequest) =>
            {
                // Only a full build replaces every output, so only then can older history be
                // dropped.
                if (!buildRequest.BuildAllProjects)
                {
                    // Do nothing if not a 'Build All' action
                    return;
                }

                // forget all changes before last save immediately because some of it may be irrelevant for previous build artefacts
                var changesHistoryLengthToForget = documentChangesTracker.GetChangesHistoryLengthBeforeLastSave();

                // The lengths were taken when the build started, so edits and saves made during
                // the build are kept.
                buildRequest.ContinueWith(lifetime, request =>
                {
                    if (request.HasErrors.Value || request.HasCancelled.Value || request.Skipped.Value)
                    {   // Do nothing if have some errors or operation has been canceled or build was skipped as not needed
                        return;
                    }

                    // Do not block build request continuation
                    threading.Tasks.Factory.StartNew(() =>
                    {
                        workspaceController.TryExecuteWithWorkspace(
                            (IWorkspace workspace, Lifetime workspaceLifetime) =>
                            {
                                // The lengths are applied only once the snapshot updater is idle,
                                // after the coverage data has caught up with the new build.
                                var updater = workspace.GetComponent<ICumulativeSnapshotUpdater>();
                                // forget changes after update completion because only new built DLLs are relevant
                                updater.WhenIdle().ContinueWith(t =>
                                    documentChangesTracker.ForgetOldChanges(changesHistoryLengthToForget));
                            });
                    }, System.Threading.CancellationToken.None, TaskCreationOptions.None, solutionCoverageThreading.CumulativeSnapshotTasksScheduler);
                });
            });
        }
    }
}
