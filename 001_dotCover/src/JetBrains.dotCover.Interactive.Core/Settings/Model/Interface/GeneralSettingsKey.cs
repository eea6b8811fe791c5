/*
 * Declares the general settings key under the environment settings root, with one entry per option
 * and the default each entry takes when nothing is stored.
 */
using JetBrains.Application.Settings;
using JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface;

namespace JetBrains.dotCover.Interactive.Core.Settings.Model.Interface
{
    [SettingsKey(typeof(Application.Settings.WellKnownRootKeys.EnvironmentSettings), "General settings")]
    public class GeneralSettingsKey
    {
        [SettingsEntry(true, "Whether to ask user to save unsaved snapshots")]
        public readonly bool AskUserForSnapshotSave;

        /// <summary>
        /// Defaults to IncludeSolution when no value is stored.
        /// </summary>
        [SettingsEntry(PredefinedFiltersType.IncludeSolution, "Which predefined filters to use")]
        public readonly PredefinedFiltersType PredefinedFiltersType;

        /// <summary>
        /// Default false, so auto properties count in coverage results unless the user turns this
        /// on.
        /// </summary>
        [SettingsEntry(false, "If enabled, auto properties will not be taken into account in coverage results")]
        public readonly bool HideAutoProperties;

        /// <summary>
        /// Read by WorkspaceHostProcessParameters.DebugModeEnabled.
        /// </summary>
        [SettingsEntry(false, "Enable internal workspace host debug")]
        public readonly bool EnableWorkspaceHostDebugInternal;

        [SettingsEntry(true, "Auto map source files paths in snapshots")]
        public readonly bool EnableSnapshotFilesMapping;

        /// <summary>
        /// Default 16000 ms. AdjustableWorkspaceInitializationTimeoutProvider rewrites this value,
        /// halving it or doubling it up to 120000.
        /// </summary>
        [SettingsEntry(16000, "Workspace host initialization timeout period (in milliseconds)")]
        public readonly int WorkspaceHostInitializationTimeout;

        [SettingsEntry(true, "Use preloaded Unit Test runners")]
        public readonly bool UsePreloadedCoverageTaskRunners;

        [SettingsEntry(true, "Enable updates tracking")]
        public readonly bool EnableUpdatesTracking;

        [SettingsEntry(true, "Use NGen images if supported")]
        public readonly bool UseNGenImages;
    }
}
