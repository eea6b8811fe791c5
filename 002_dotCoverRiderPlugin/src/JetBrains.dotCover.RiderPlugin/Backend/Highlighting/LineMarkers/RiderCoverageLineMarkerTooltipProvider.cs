/*
 * Serves tooltip requests from the frontend for markup adapters that have the tooltip extension.
 * It looks up the highlighter by id and converts its rich-text tooltip to HTML. An unknown id, or
 * a highlighter without a rich-text tooltip, gets an empty HTML tooltip instead of a failure.
 */
using JetBrains.DataFlow;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.Platform.RdFramework.Tasks;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.Highlighting.LineMarkers
{
  [SolutionComponent]
  internal class RiderCoverageLineMarkerTooltipProvider
  {
    private static readonly Key<TooltipProviderModel> ourMarkupExtensionKey =
      new Key<TooltipProviderModel>("DOT_COVER_TOOLTIP_PROVIDER_KEY");
    
    public RiderCoverageLineMarkerTooltipProvider(
      Lifetime lifetime,
      RiderMarkupHost riderMarkupHost)
    {
      riderMarkupHost.MarkupAdapters.View(lifetime, (adapterLifetime, adapter) =>
      {
        var model = adapter.GetExtension<TooltipProviderModel>(ourMarkupExtensionKey);
        model?.GetTooltip.Set((lt, id) =>
        {
          var highlighter = adapter.GetHighlighter(id);
          return RdTask<TooltipModel>.Successful(highlighter == null
            ? new HtmlStringTooltipModel(null, null)
            : highlighter.HasRichTextTooltip
              ? new HtmlStringTooltipModel(RichTextBlockToHtml.ToHtml(highlighter.RichTextToolTip), null)
              : new HtmlStringTooltipModel(null, null));
        });
      });
    }
  }
}
