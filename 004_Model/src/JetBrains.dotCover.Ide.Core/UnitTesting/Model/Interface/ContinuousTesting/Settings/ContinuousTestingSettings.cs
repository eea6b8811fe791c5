/*
 * Continuous-testing settings stored under the environment settings root. By default the status
 * bar indicator and PSI-based change detection are on, shadow copying of all files is off, and
 * testing triggers on build.
 */
using JetBrains.Application.Settings;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings
{
    [SettingsKey(typeof(Application.Settings.WellKnownRootKeys.EnvironmentSettings), "Continuous testing")]
    public class ContinuousTestingSettings
    {
        [SettingsEntry(true, "Show Status Bar Indicator")]
        public readonly bool ShowStatusBarIndicator;
        [SettingsEntry(ContinuousTestingTriggerMode.OnBuild, "Continuous Testing Trigger Mode")]
        public readonly ContinuousTestingTriggerMode TriggerMode;
        [SettingsEntry(false, "Shadow Copy All Files")]
        public readonly bool ShadowCopyAllFiles;
        [SettingsEntry(true, "Use PSI-based changes detection")]
        public readonly bool UsePsiBasedChangesDetection;
    }
}
