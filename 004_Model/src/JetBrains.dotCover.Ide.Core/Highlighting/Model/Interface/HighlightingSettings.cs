/*
 * Declares persisted coverage highlighting settings under the environment settings root. The
 * defaults are highlighting enabled by default, markers-only mode, unshaped markers, and unit test
 * results taken into account in highlighting colours.
 */
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface
{
    [SettingsKey(typeof(EnvironmentSettings), "Coverage Highlighting")]
    public class HighlightingSettings
    {
        [SettingsEntry(true, "HighlightingEnabledByDefault")]
        public readonly bool HighlightingEnabledByDefault;

        [SettingsEntry(HighlightingMode.OnlyMarkers, "HighlightingMode")]
        public readonly HighlightingMode HighlightingMode;

        [SettingsEntry(false, "UseShapedMarkers")]
        public readonly bool UseShapedMarkers;

        [SettingsEntry(true, "ConsiderUnitTestResultsInHighlightingColors")]
        public readonly bool ConsiderUnitTestResultsInHighlightingColors;
    }
}
