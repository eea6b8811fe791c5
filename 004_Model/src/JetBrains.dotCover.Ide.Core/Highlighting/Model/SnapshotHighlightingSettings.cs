/*
 * Declares two per-snapshot highlighting settings: whether highlighting is on, and whether that
 * value has ever been set. Both default to false.
 */
using System.Reflection;
using JetBrains.Application.Settings;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model
{
    [SettingsKey(typeof(Missing), "Highlighting")]
    public class SnapshotHighlightingSettings
    {
        [SettingsEntry(false, "HighlightingEnabled")]
        public readonly bool HighlightingEnabled;
        [SettingsEntry(false, "HighlightingEnabledValueSet")]
        public readonly bool HighlightingEnabledValueSet;
    }
}
