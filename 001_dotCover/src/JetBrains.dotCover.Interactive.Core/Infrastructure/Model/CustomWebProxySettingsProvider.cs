/*
 * Reads the application-wide web proxy settings and converts them to the contract's
 * CustomWebProxySettings, returning its Default instance when no custom proxy is configured. The
 * component keeps the settings store and optimization service given at construction. It binds a
 * fresh transient context on each GetSettings call rather than holding a binding in a field, so
 * every call reads the values stored at that moment.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Communication;
using JetBrains.Application.Settings;
using JetBrains.dotCover.Interactive.Core.Infrastructure.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;

namespace JetBrains.dotCover.Interactive.Core.Infrastructure.Model
{
    [ShellComponent]
    internal class CustomWebProxySettingsProvider : ICustomWebProxySettingsProvider
    {
        private readonly ISettingsStore mySettingsStore;
        private readonly ISettingsOptimization mySettingsOptimization;

        public CustomWebProxySettingsProvider([NotNull] ISettingsStore settingsStore, 
            [NotNull] ISettingsOptimization settingsOptimization)
        {
            if (settingsStore == null)
                throw new ArgumentNullException("settingsStore");
            if (settingsOptimization == null)
                throw new ArgumentNullException("settingsOptimization");

            mySettingsStore = settingsStore;
            mySettingsOptimization = settingsOptimization;
        }

        public CustomWebProxySettings GetSettings()
        {
            // The binding covers the application-wide range only, so the proxy choice is the same
            // for every solution.
            var contextBoundSettingsStore = mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide);

            var proxySettings = contextBoundSettingsStore.GetKey<WebProxySettings>(mySettingsOptimization);

            // Host, port, user name and password are copied only when the custom proxy flag is
            // set; otherwise any stored values are ignored.
            if (!proxySettings.IsCustomProxy)
                return CustomWebProxySettings.Default;

            return new CustomWebProxySettings(proxySettings.Hostname, proxySettings.Port, 
                proxySettings.Username, proxySettings.Password);
        }
    }
}
