/*
 * Keeps one global highlighting flag that is true exactly while some workspace is active, and
 * makes snapshot highlighting exclusive across workspaces. For every registered workspace and each
 * non-null snapshot container it gets, turning that snapshot's highlighting on first switches the
 * previously active snapshot's highlighting off, then makes this workspace active. When that
 * snapshot's highlighting goes false again, or its lifetime ends, the active workspace is cleared.
 */
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Implementation;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface;
using JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Settings;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.dotCover.Workspace;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model
{
    [ShellComponent]
    internal class HighlightingManager : PrioritizedActiveWorkspaceTrackerBase, IGlobalHighlightingState
    {
        public HighlightingManager(Lifetime lifetime, 
            IActiveWorkspaceTracker activeWorkspaceTracker, 
            IWorkspacesRegistry workspacesRegistry )
            : base (lifetime, activeWorkspaceTracker)
        {
            HighlightingEnabled = new Property<bool>(lifetime, "HighlightingManager.HighlightingEnabled");

            // The global flag is never set directly: it follows ActiveWorkspace, so it is false
            // while ActiveWorkspace is null.
            ActiveWorkspace.FlowInto(lifetime, HighlightingEnabled, w => w != null);
            
            // The nested lifetimes end subscriptions when a workspace is removed or a snapshot
            // container is replaced.
            workspacesRegistry.Workspaces.View(lifetime, (workspaceLifetime, workspace) =>
            {
                workspace.SnapshotContainer.ForEachValue_NotNull(workspaceLifetime, (snapshotLifetime, snapshotContainer) =>
                {
                    var snapshotState = snapshotContainer.GetComponent<ISnapshotHighlightingState>();
                    snapshotState.HighlightingEnabled.WhenTrue(snapshotLifetime, trueLifetime =>
                    {
                        // The old snapshot is switched off before the new workspace is assigned.
                        // That switch-off runs the old snapshot's cleanup, which sets
                        // ActiveWorkspace to null, so the new assignment must come after it or it
                        // would be wiped.
                        var oldSnapshotContainer = ActiveWorkspace.Value?.SnapshotContainer.Value;
                        if (oldSnapshotContainer != null)
                        {
                            var oldSnapshotState = oldSnapshotContainer.GetComponent<ISnapshotHighlightingState>();
                            oldSnapshotState.HighlightingEnabled.Value = false;
                        }
                        ActiveWorkspace.Value = workspace;
                        // Runs when this snapshot's highlighting turns false or its lifetime ends,
                        // leaving no workspace active.
                        trueLifetime.AddAction(() =>
                        {
                            ActiveWorkspace.Value = null;
                        });
                    });
                });
            });
        }

        public override int Priority => 1000;

        public IProperty<bool> HighlightingEnabled { get; }
    }
}
