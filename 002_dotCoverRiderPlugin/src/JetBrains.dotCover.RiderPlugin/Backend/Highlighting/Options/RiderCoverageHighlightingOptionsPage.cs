/*
 * Adds the coverage highlighting settings page under the dotCover options page. It shows a radio
 * group for the highlighting mode, whose labels come from a static dictionary, and two checkboxes
 * bound to highlighting settings, one of them followed by an indented note.
 */
using System.Collections.Generic;
using JetBrains.Application.UI.Options;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface;
using JetBrains.dotCover.RiderPlugin.Backend.Options;
using JetBrains.dotCover.Shared.Resources;
using JetBrains.IDE.UI.Options;
using JetBrains.UI.RichText;

namespace JetBrains.dotCover.RiderPlugin.Backend.Highlighting.Options
{
  [OptionsPage(PageId, "Highlighting", typeof(DotCoverProductThemedIcons.DotCover), ParentId = "RiderDotCoverPageId")]
  public class RiderCoverageHighlightingOptionsPage : BeSimpleOptionsPage
  {
    private const string PageId = "RiderDotCoverHighlightingPageId";

    public RiderCoverageHighlightingOptionsPage(
      Lifetime lifetime,
      OptionsSettingsSmartContext optionsSettingsSmartContext)
      : base(lifetime, optionsSettingsSmartContext)
    {
      this.AddRadioOption(lifetime, "Highlight code coverage using:", (HighlightingSettings s) => s.HighlightingMode,
        highlightingMode => ourHighlightingModeNames[highlightingMode],
        new List<HighlightingMode>
        {
          HighlightingMode.OnlyMarkers,
          HighlightingMode.OnlyFullLine,
          HighlightingMode.MarkersAndFullLine
        }
      );
      AddBoolOption((HighlightingSettings s) => s.ConsiderUnitTestResultsInHighlightingColors,
        new RichText("Use highlighting to show unit test results"));
      // Indent places the explanatory note beneath the option just above it.
      using (Indent())
      {
        AddText("If disabled, highlighting shows only code coverage");
      }
      AddBoolOption((HighlightingSettings s) => s.UseShapedMarkers, new RichText("Use shaped markers (colorblind mode)"));
    }
    
    private static readonly IReadOnlyDictionary<HighlightingMode, string> ourHighlightingModeNames = new Dictionary<HighlightingMode, string>
    {
      { HighlightingMode.OnlyMarkers, "Markers in the left gutter" },
      { HighlightingMode.OnlyFullLine, "Line background" },
      { HighlightingMode.MarkersAndFullLine, "Both markers and line background" }
    };
  }
}
