/*
 * Holds a per-snapshot highlighting flag bound in both directions to the snapshot's stored
 * setting, so a change on either side reaches the other. The first time a snapshot gets this
 * component, the flag is seeded from the global default. A second stored flag records that seeding
 * has happened, so later loads keep the user's own choice.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Settings;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace;
using System.Linq.Expressions;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model
{
    [SnapshotClientModelComponent]
    internal class SnapshotHighlightingState : ISnapshotHighlightingState
    {
        private readonly ISnapshotSettingsProvider mySnapshotSettingsProvider;
        private readonly IGlobalSettingsProvider myGlobalSettingsProvider;

        public SnapshotHighlightingState(Lifetime lifetime, IWorkspaceSignalReceiver workspaceSignalReceiver, 
            ISnapshotSettingsProvider snapshotSettingsProvider, IGlobalSettingsProvider globalSettingsProvider,
            IContainerInitializer containerInitializer)
        {
            mySnapshotSettingsProvider = snapshotSettingsProvider;
            myGlobalSettingsProvider = globalSettingsProvider;
            HighlightingEnabled = new Property<bool>(lifetime, "SnapshotHighlightingState.HighlightingEnabled");
            
            var highlightingEnabledInSettings = snapshotSettingsProvider
                .GetValueProperty(lifetime, (SnapshotHighlightingSettings s) => s.HighlightingEnabled);

            // Bound before the default is applied, so the assignment in
            // SetDefaultHighlightingStateIfNeeded is written through to the snapshot's settings.
            PropertyBinding.CreateBidirectional(lifetime, highlightingEnabledInSettings, HighlightingEnabled);

            SetDefaultHighlightingStateIfNeeded();
        }

        public IProperty<bool> HighlightingEnabled { get; }

        private void SetDefaultHighlightingStateIfNeeded()
        {
            var highlightingEnabledValueSet = mySnapshotSettingsProvider.GetValue((SnapshotHighlightingSettings s) => s.HighlightingEnabledValueSet);
            // Once the marker is stored, the saved value wins, even if it is false while the
            // global default is true.
            if (highlightingEnabledValueSet)
            {
                return;
            }
            mySnapshotSettingsProvider.SetValue((SnapshotHighlightingSettings s) => s.HighlightingEnabledValueSet, true);
            // Example: a fresh snapshot with the global default set to true gets the marker true
            // and HighlightingEnabled true. The binding saves that true, and it also fires the
            // HighlightingManager reaction that makes this workspace active.
            HighlightingEnabled.Value = myGlobalSettingsProvider.GetValue((HighlightingSettings s) => s.HighlightingEnabledByDefault);
        }
    }
}
