/*
 * Fires a continuous testing trigger each time the frontend reports a save, but only while the
 * trigger mode setting is OnSave and the suspender does not report suspension. The save
 * subscription lives on the lifetime given by When. It is dropped when the setting leaves OnSave
 * and made again when the setting returns.
 */
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
using JetBrains.Platform.RdFramework;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features;
using JetBrains.Rider.Model;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.UnitTesting.ContinuousTesting.Triggers
{
  [SolutionComponent]
  internal class
    RiderContinuousTestingOnSaveTrigger : IContinuousTestingTrigger
  {
    private readonly ILogger myLogger;
    private readonly IContinuousTestingTriggerSuspender mySuspender;

    public RiderContinuousTestingOnSaveTrigger(
      Lifetime lifetime,
      ILogger logger,
      SolutionModel solutionModel,
      ISettingsStore settingsStore,
      IContinuousTestingTriggerSuspender suspender)
    {
      myLogger = logger;
      mySuspender = suspender;
      // Fired is created before the save subscription below, because OnSave fires it.
      Fired = new Signal<ContinuousTestingTriggerEventArgs>(lifetime, "RiderContinuousTestingOnSaveTrigger.Fired");
      Fired.LogFirings(lifetime, logger);

      var contextBoundSettingsStore =
        settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      var property =
        contextBoundSettingsStore.GetValueProperty<ContinuousTestingSettings, ContinuousTestingTriggerMode>(
          lifetime, s => s.TriggerMode);
      
      property.When(lifetime, ContinuousTestingTriggerMode.OnSave, triggerModeLifetime =>
      {
        var solution = solutionModel.GetCurrentSolution();
        solution.GetDotCoverModel().IdeActionsNotifier.SaveActionPerformed.Advise(triggerModeLifetime, _ => OnSave());
      });
    }

    private void OnSave()
    {
      // A suspended trigger drops the save instead of queueing it, and only a verbose log line
      // records it.
      if (mySuspender.IsSuspended())
      {
        myLogger.Verbose("Save event detected, but trigger is suspended now");
        return;
      }

      Fired.Fire(new ContinuousTestingTriggerEventArgs(true));
    }

    public ISignal<ContinuousTestingTriggerEventArgs> Fired { get; }
  }
}
