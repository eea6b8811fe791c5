/*
 * Defines the Continuous Testing options page under the unit testing page. It shows a radio group
 * that chooses whether continuous testing sessions start tests on build or on save. In internal
 * mode only, it also shows a switch for Psi-based change detection.
 */
using System.Collections.Generic;
using JetBrains.Application.Environment.Helpers;
using JetBrains.Application.Environment.RunsProducts;
using JetBrains.Application.UI.Options;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.dotCover.RiderPlugin.Backend.Options;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
using JetBrains.dotCover.Shared.Resources;
using JetBrains.IDE.UI.Options;

// ReSharper disable HeapView.DelegateAllocation
namespace JetBrains.dotCover.RiderPlugin.Backend.UnitTesting.ContinuousTesting.Options
{
  [OptionsPage(PageId, "Continuous Testing", typeof(DotCoverProductThemedIcons.DotCover),
    ParentId = "UnitTesting")]
  public class RiderContinuousTestingOptionsPage : BeSimpleOptionsPage
  {
    private const string PageId = "RiderDotCoverContinuousTestingPageId";

    public RiderContinuousTestingOptionsPage(Lifetime lifetime,
      OptionsSettingsSmartContext optionsSettingsSmartContext,
      ProductConfigurations productConfigurations) : base(lifetime, optionsSettingsSmartContext)
    {
      // The presenter labels OnBuild as Build and any other value as Save, which covers the two
      // values offered here. The list order sets the button order.
      this.AddRadioOption<ContinuousTestingSettings, ContinuousTestingTriggerMode>(lifetime,
        "Automatically start tests in continuous testing sessions on:",
        s => s.TriggerMode, triggerMode => triggerMode == ContinuousTestingTriggerMode.OnBuild ? "Build" : "Save",
        new List<ContinuousTestingTriggerMode>
        {
          ContinuousTestingTriggerMode.OnBuild, ContinuousTestingTriggerMode.OnSave
        });

      // Internal options
      if (productConfigurations.IsInternalMode())
      {
        // Internal settings sit below their own header, after the radio group.
        AddHeader("Internal Options");
        AddBoolOption<ContinuousTestingSettings, bool>(s => s.UsePsiBasedChangesDetection, "Use Psi-based changes detection");
      }
    }
  }
}
