/*
 * Exposes global settings through SettingsProviderBase by giving it one live settings store, bound
 * for the component's lifetime and used for both reads and writes. Because both stores are the
 * same object, SettingsProviderBase.GetValueProperty returns the store's own property with no
 * extra write-back layer.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;

namespace JetBrains.dotCover.Interactive.Core.Settings.Model
{
    [ShellComponent]
    internal class GlobalSettingsProvider: SettingsProviderBase, IGlobalSettingsProvider
    {
        private readonly IContextBoundSettingsStoreLive myContextBoundSettingsStore;

        public GlobalSettingsProvider([NotNull] Lifetime lifetime, [NotNull] ISettingsStore settingsStore)
        {
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (settingsStore == null) 
                throw new ArgumentNullException("settingsStore");

            // Writes are restricted to the empty context, so nothing set here is tied to a
            // solution or other data context.
            var contextRange = ContextRange.ManuallyRestrictWritesToOneContext((l, ictx) => ictx.Empty);

            myContextBoundSettingsStore = settingsStore.BindToContextLive(lifetime, contextRange);
        }

        protected override IContextBoundSettingsStoreLive ReadContextBoundSettingsStore
        {
            get { return myContextBoundSettingsStore; }
        }

        protected override IContextBoundSettingsStore WriteContextBoundSettingsStore
        {
            get { return myContextBoundSettingsStore; }
        }
    }
}
