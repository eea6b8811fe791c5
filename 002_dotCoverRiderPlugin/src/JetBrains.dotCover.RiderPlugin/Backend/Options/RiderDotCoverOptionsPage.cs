/*
 * Defines the dotCover options page. A spacer and two boolean settings are always shown. In
 * internal mode an extra section adds two more boolean settings and two text boxes for
 * semicolon-separated profiler log masks. The text boxes share one span grid and are checked by
 * validators that split the input on semicolons and parse each mask on its own. A validator
 * returns null when every mask parses, and otherwise an error message naming the first mask that
 * fails.
 */
using JetBrains.Application.Environment.RunsProducts;
using JetBrains.Application.UI.Options;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.dotCover.RiderPlugin.Backend.ProfilerLauncher;
using JetBrains.dotCover.RiderPlugin.Backend.Workspaces;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.ProfilerLauncher.Model.Interface;
using JetBrains.dotCover.Shared.Resources;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Options;
using JetBrains.ReSharper.Host.Features.Icons;
using JetBrains.Application.Environment.Helpers;
using JetBrains.Util;


namespace JetBrains.dotCover.RiderPlugin.Backend.Options
{
  [OptionsPage(PageId, "dotCover", typeof(DotCoverProductThemedIcons.DotCover))]
  public class RiderDotCoverOptionsPage : BeSimpleOptionsPage
  {
    public const string PageId = "RiderDotCoverPageId";

    public RiderDotCoverOptionsPage(Lifetime lifetime, ProductConfigurations productConfigurations,
      OptionsSettingsSmartContext optionsSettingsSmartContext, IconHost iconHost) : base(lifetime, optionsSettingsSmartContext)
    {
      this.AddControl(new Rider.Model.UIAutomation.BeSpacer(), isCompactRow: false);

      this.AddBoolOption((GeneralSettingsKey k) => k.UsePreloadedCoverageTaskRunners,
        "Use preloaded Unit Test runners");
      this.AddBoolOption((GeneralSettingsKey k) => k.UseNGenImages, "Use NGen images if supported");

      // Internal options
      if (productConfigurations.IsInternalMode())
      {
        this.AddHeader("Internal Options");

        this.AddBoolOption((RiderWorkspaceHostProcessSettings k) => k.EnableLogging, "Enable external storage logs");
        this.AddBoolOption((GeneralSettingsKey k) => k.EnableWorkspaceHostDebugInternal,
          "Enable external storage debug");

        this.AddText("Semicolon-separated profiler log masks:");
        using (this.Indent())
        {
          // Both text boxes add rows to this grid, whose auto,* columns hold the label and the
          // box. The grid itself is added to the page only after its rows are filled.
          var spanGrid = BeControls.GetSpanGrid("auto,*");
          this.AddTextBox<RiderCoverageProfilerSettings>(lifetime, "Core:", k => k.CoreLogMasks, spanGrid,
            ValidateCoreLogMasks, iconHost);
          this.AddTextBox<RiderCoverageProfilerSettings>(lifetime, "PdbServer:", k => k.PdbServerLogMasks, spanGrid,
            ValidatePdbServerLogMasks, iconHost);
          this.AddControl(spanGrid, false);
        }
      }
    }

    private static readonly char[] ourLogMaskSeparator = { ';' };

    /// <summary>
    /// Empty or whitespace input counts as valid. Empty entries are dropped, so "A;;B" yields the
    /// masks A and B, and if B fails to parse the result is "Incorrect log mask: B".
    /// </summary>
    private static string ValidateCoreLogMasks(string arg)
    {
      if (arg.IsNullOrWhitespace())
        return null;

      var masks = arg.Split(ourLogMaskSeparator, System.StringSplitOptions.RemoveEmptyEntries);
      foreach (var mask in masks)
      {
        try
        {
          CoreLogMaskParser.Parse(new[] { mask });
        }
        catch (System.Exception)
        {
          return $"Incorrect log mask: {mask}";
        }
      }

      return null;
    }

    /// <summary>
    /// Follows the same rules as ValidateCoreLogMasks, but each mask goes through
    /// PdbServerLogMaskParser.
    /// </summary>
    private static string ValidatePdbServerLogMasks(string arg)
    {
      if (arg.IsNullOrWhitespace())
        return null;

      var masks = arg.Split(ourLogMaskSeparator, System.StringSplitOptions.RemoveEmptyEntries);
      foreach (var mask in masks)
        try
        {
          PdbServerLogMaskParser.Parse(new[] { mask });
        }
        catch (System.Exception)
        {
          return $"Incorrect log mask: {mask}";
        }

      return null;
    }
  }
}
