/*
 * Supplies the profiler launcher's default Core and PdbServer log masks from the application-wide
 * settings, where the options page stores them as semicolon-separated strings. Also declares the
 * settings key that holds those two strings. The settings store is bound once in the constructor
 * and read again on each request, so later edits are picked up.
 */
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.ProfilerLauncher.Model;
using JetBrains.dotCover.RiderPlugin.Backend.Options;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Shared.Settings;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.ProfilerLauncher
{
  [ShellComponent]
  internal class RiderCoverageConfigurationFactory : ConfigurationFactory
  {
    private readonly IContextBoundSettingsStoreLive myContextBoundSettingsStore;

    public RiderCoverageConfigurationFactory(Lifetime lifetime, ISettingsStore settingsStore,
      ILoggerProvider loggerProvider) : base(loggerProvider)
    {
      myContextBoundSettingsStore =
        settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
    }

    private static readonly char[] ourLogMaskSeparator = { ';' };

    protected override string[] GetDefaultCoreLogMasks()
    {
      var logMasks =
        myContextBoundSettingsStore.GetValue((RiderCoverageProfilerSettings s) => s.CoreLogMasks);

      // An empty or whitespace-only value gives an empty array. Otherwise "A;;B" gives ["A", "B"],
      // since empty entries are dropped.
      return !logMasks.IsNullOrWhitespace()
        ? logMasks.Split(ourLogMaskSeparator, System.StringSplitOptions.RemoveEmptyEntries)
        : EmptyArray<string>.Instance;
    }

    protected override string[] GetDefaultPdbServerLogMasks()
    {
      var logMasks =
        myContextBoundSettingsStore.GetValue((RiderCoverageProfilerSettings s) => s.PdbServerLogMasks);

      return !logMasks.IsNullOrWhitespace()
        ? logMasks.Split(ourLogMaskSeparator, System.StringSplitOptions.RemoveEmptyEntries)
        : EmptyArray<string>.Instance;
    }
  }

  /// <summary>
  /// Nested under RiderDotCoverSettings with the key name Profiler. Both entries default to the
  /// empty string, which yields no masks.
  /// </summary>
  [SettingsKey(typeof(RiderDotCoverSettings), "Coverage profiler settings", KeyNameOverride = "Profiler")]
  public class RiderCoverageProfilerSettings
  {
    [SettingsEntry("", "Semicolon-separated Core log masks")]
    public readonly string CoreLogMasks;

    [SettingsEntry("", "Semicolon-separated PdbServer log masks")]
    public readonly string PdbServerLogMasks;
  }
}
