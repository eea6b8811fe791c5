/*
 * Keeps preloaded coverage task runners in step with the UseNGenImages setting. The flag is read
 * as a live property. Each change fires ReconfigurationRequired, which is also logged, so
 * consumers can rebuild runners. CreateConfigurations yields one configuration and
 * AdjustConfiguration overwrites the flag on an existing one, both with the value current at call
 * time.
 */
using System.Collections.Generic;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
    [SolutionComponent]
    public class NgenPreloadedRunnerConfigurator : IPreloadedRunnerConfigurator
    {
        private readonly IProperty<bool> myUseNgen;
        
        public NgenPreloadedRunnerConfigurator(Lifetime lifetime, ISettingsStore settingsStore, ILogger logger)
        {
            // Bound application-wide, so the value comes from the application-level settings
            // context.
            var contextBoundSettingsStore = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
            myUseNgen = contextBoundSettingsStore.GetValueProperty(lifetime, (GeneralSettingsKey s) => s.UseNGenImages);

            ReconfigurationRequired = new SimpleSignal(lifetime, "NgenPreloadedRunnerConfigurator.ReconfigurationRequired");
            // Any change of the value fires the signal; the value itself is read again later
            // through myUseNgen.Value.
            myUseNgen.Change.Advise_NoAcknowledgement(lifetime, _ => ReconfigurationRequired.Fire());
            ReconfigurationRequired.LogFirings(lifetime, logger);
        }

        public ISimpleSignal ReconfigurationRequired { get; }

        public IEnumerable<PreloadedCoverageTaskRunnerConfiguration> CreateConfigurations()
        {
            // Exactly one runner configuration is produced.
            return new[]
            {
                new PreloadedCoverageTaskRunnerConfiguration{UseNgenImages = myUseNgen.Value}
            };
        }

        public void AdjustConfiguration(PreloadedCoverageTaskRunnerConfiguration configuration)
        {
            configuration.UseNgenImages = myUseNgen.Value;
        }
    }
}
