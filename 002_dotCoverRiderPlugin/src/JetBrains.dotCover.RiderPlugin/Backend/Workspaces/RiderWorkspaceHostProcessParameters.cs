/*
 * Adds an application-wide setting, off by default, that gates logging of the workspace host
 * process: while it is off the process gets no log level, and while it is on it gets whatever
 * level the base parameters choose.
 */
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.Workspaces.Model.External.Satellite;
using JetBrains.dotCover.RiderPlugin.Backend.Options;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.ProjectModel;
using JetBrains.Util.Extension;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.Workspaces
{
  [SettingsKey(typeof(RiderDotCoverSettings), "External storage settings", KeyNameOverride = "ExternalStorage")]
  internal class RiderWorkspaceHostProcessSettings
  {
    [SettingsEntry(false, "Enable logging")]
    public readonly bool EnableLogging;
  }

  [ShellComponent]
  internal class RiderWorkspaceHostProcessParameters : WorkspaceHostProcessParameters
  {
    private readonly IProperty<bool> myLoggingEnabled;

    public RiderWorkspaceHostProcessParameters(Lifetime lifetime, ILoggerProvider loggerProvider,
      ISettingsStore settingsStore) : base(lifetime, loggerProvider, settingsStore)
    {
      // Bound live, so a change to the setting is seen by the next read of LogLevel without
      // recreating this component.
      myLoggingEnabled = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide)
        .GetValueProperty(lifetime, (RiderWorkspaceHostProcessSettings s) => s.EnableLogging);
    }

    public override LoggingLevel? LogLevel => myLoggingEnabled.Value ? base.LogLevel : null;
  }
}
