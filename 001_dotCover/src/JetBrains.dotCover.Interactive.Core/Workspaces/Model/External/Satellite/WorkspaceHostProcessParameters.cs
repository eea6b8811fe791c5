/*
 * Supplies workspace host process parameters, overriding only the debug-mode switch so that it
 * follows the EnableWorkspaceHostDebugInternal setting. Everything else comes from
 * DefaultWorkspaceHostProcessParameters.
 */
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Workspaces.Model.External;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;

namespace JetBrains.dotCover.Interactive.Core.Workspaces.Model.External.Satellite
{
    [ShellComponent]
    public class WorkspaceHostProcessParameters : DefaultWorkspaceHostProcessParameters
    {
        private readonly IContextBoundSettingsStoreLive myContextBoundSettingsStore;

        public WorkspaceHostProcessParameters(Lifetime lifetime, [NotNull] ILoggerProvider loggerProvider, [NotNull] ISettingsStore settingsStore)
            : base(loggerProvider)
        {
            // A live application-wide binding is kept for the component's lifetime, so each
            // DebugModeEnabled read sees the current setting.
            myContextBoundSettingsStore = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
        }

        public override bool DebugModeEnabled
        {
            get
            {
                // Read on every access and not cached.
                return myContextBoundSettingsStore.GetValue<GeneralSettingsKey, bool>(key => key.EnableWorkspaceHostDebugInternal);
            }
        }
    }
}
