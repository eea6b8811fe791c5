/*
 * Converts a continuous testing mode into the descriptor sent to the frontend, carrying the mode's
 * id, its presentable name and, when one is known, an icon.
 */
using System.Collections.Generic;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.dotCover.Ide.Core.Resources;
using JetBrains.IDE.UI;
using JetBrains.ReSharper.Host.Features.Icons;
using JetBrains.ReSharper.UnitTestFramework.ContinuousTesting;
using JetBrains.Rider.Model;
using JetBrains.UI.Icons;

namespace JetBrains.dotCover.RiderPlugin.Backend.UnitTesting.ContinuousTesting
{ 
  internal static class RiderContinuousTestingModeExtensions
  {
    /// <summary>
    /// Only these three modes have icons, and any other mode gets a null icon in ToRd.
    /// </summary>
    private static readonly IReadOnlyDictionary<ContinuousTestingMode, IconId> ourIcons =
      new Dictionary<ContinuousTestingMode, IconId>
      {
        { DotCoverContinuousTestingModes.RunAll, UnitTestingCoverageThemedIcons.ContinuousTestingModeRunAll.Id},
        { DotCoverContinuousTestingModes.RunNewAndOutdated, UnitTestingCoverageThemedIcons.ContinuousTestingModeRunOutdated.Id},
        { DotCoverContinuousTestingModes.CoverNewAndOutdated, UnitTestingCoverageThemedIcons.ContinuousTestingModeCover.Id},
      };
    
    public static RdContinuousTestingModeDescriptor ToRd(
      this ContinuousTestingMode continuousTestingMode,
      IconHost iconHost)
    {
      // The icon id is looked up first and passed through iconHost only when it is found.
      var icon = ourIcons.TryGetValue(continuousTestingMode, out var iconId)
        ? iconHost.Transform(iconId)
        : null;
      return new RdContinuousTestingModeDescriptor(continuousTestingMode.Id, continuousTestingMode.PresentableName,
        icon);
    }
  }
}
