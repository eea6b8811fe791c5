/*
 * At solution startup, fills the unit test model's continuous testing properties. These are the
 * list of run modes offered to the frontend and the trigger mode, which follows the
 * application-wide setting for the lifetime of the component. The cover mode is offered only on
 * Windows.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.Host.Features.Icons;
using JetBrains.Rider.Model;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.UnitTesting.ContinuousTesting
{
  [SolutionComponent]
  internal class RiderContinuousTestingPropertiesProvider
  {
    public RiderContinuousTestingPropertiesProvider(
      Lifetime lifetime,
      ISettingsStore settingsStore,
      SolutionModel solutionModel,
      IconHost iconHost)
    {
      var unitTestModel = solutionModel.GetCurrentSolution().GetUnitTestModel();

      // RunAll and RunNewAndOutdated are offered on every platform and come first in the list.
      unitTestModel.ContinuousTestingProperties.AvailableRunModes.AddRange(new List<RdContinuousTestingModeDescriptor>
      {
        DotCoverContinuousTestingModes.RunAll.ToRd(iconHost),
        DotCoverContinuousTestingModes.RunNewAndOutdated.ToRd(iconHost)
      });

      if (PlatformUtil.IsRunningUnderWindows)
      {
        unitTestModel.ContinuousTestingProperties.AvailableRunModes.Add(
          DotCoverContinuousTestingModes.CoverNewAndOutdated.ToRd(iconHost));
      }

      var contextBoundSettingsStore =
        settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      var property =
        contextBoundSettingsStore.GetValueProperty<ContinuousTestingSettings, ContinuousTestingTriggerMode>(
          lifetime, s => s.TriggerMode);

      // OnBuild maps to OnBuild and every other value maps to OnSave, so the model always holds
      // one of those two.
      property
        .FlowInto(lifetime, unitTestModel.ContinuousTestingProperties.TriggerMode,
          triggerMode => triggerMode ==
                         ContinuousTestingTriggerMode.OnBuild
            ? RdContinuousTestingTriggerMode.OnBuild
            : RdContinuousTestingTriggerMode.OnSave);
    }
  }
}
