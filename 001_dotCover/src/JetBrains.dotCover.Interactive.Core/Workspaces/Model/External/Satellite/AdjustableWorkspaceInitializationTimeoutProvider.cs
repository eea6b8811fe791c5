/*
 * Adapts the workspace host start-up timeout stored in global settings to how long initialization
 * actually takes. A fast start shrinks the timeout, and a timeout grows it up to a ceiling.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.dotCover.Core.Workspaces.Model.Interface.External.Satellite;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;

namespace JetBrains.dotCover.Interactive.Core.Workspaces.Model.External.Satellite
{
    [ShellComponent]
    internal class AdjustableWorkspaceInitializationTimeoutProvider :
        IAdjustableWorkspaceInitializationTimeoutProvider,
        IHideImplementation<FakeAdjustableWorkspaceInitializationTimeoutProvider>
    {
        /// <summary>
        /// Caps the doubling at 120000 ms; this class sets no lower bound.
        /// </summary>
        private const int MaxInitializationTimeout = 120000;

        private readonly IGlobalSettingsProvider myGlobalSettingsProvider;

        public AdjustableWorkspaceInitializationTimeoutProvider(IGlobalSettingsProvider globalSettingsProvider)
        {
            myGlobalSettingsProvider = globalSettingsProvider;
        }

        public int GetTimeout()
        {
            return myGlobalSettingsProvider.GetValue((GeneralSettingsKey key) => key.WorkspaceHostInitializationTimeout);
        }

        private void SetTimeout(int timeout)
        {
            myGlobalSettingsProvider.SetValue((GeneralSettingsKey key) => key.WorkspaceHostInitializationTimeout, timeout);
        }

        public void AdjustOnWorkspaceInitialized(int initializationPeriod)
        {
            var oldTimeout = GetTimeout();
            // Halves only when initialization took under a quarter of the timeout. With 16000, a
            // 3000 ms start gives 8000, while a 5000 ms start leaves it unchanged.
            if (initializationPeriod < oldTimeout/4)
                SetTimeout(oldTimeout/2);
        }

        public void AdjustOnTimeoutOccured()
        {
            var oldTimeout = GetTimeout();
            // Doubles but clamps: 80000 becomes 120000, and at 120000 nothing is written.
            var newTimeout = Math.Min(2*oldTimeout, MaxInitializationTimeout);
            if (newTimeout != oldTimeout)
                SetTimeout(newTimeout);
        }
    }
}
