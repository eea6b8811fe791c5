/*
 * Describes one coverage background highlight over an exact text range of a document, drawn at the
 * layer the caller passes in. The attributes are looked up in the registry once, at construction,
 * from the attribute id. The highlighter always reports itself as valid and offers no tooltip,
 * error stripe mark or gutter mark.
 */
using JetBrains.DocumentModel;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.Highlighting.Background
{
  internal class RiderCoverageBackgroundHighlighter : IHighlighter
  {
    private const string HighlighterKey = "RiderCoverageBackgroundHighlighter";

    public RiderCoverageBackgroundHighlighter(
      TextRange range, IDocument document, string attributeId, int layer,
      IHighlightingAttributeRegistry highlightingAttributeRegistry)
    {
      Range = range;
      Document = document;
      AttributeId = attributeId;
      // The lookup happens once, so a later change to the registry entry for this id does not
      // reach this instance.
      Attributes = highlightingAttributeRegistry.GetAttributes(attributeId);
      Layer = layer;
    }

    public TextRange Range { get; }
    public bool IsValid => true;
    public IDocument Document { get; }
    public HighlighterAttributes Attributes { get; }
    public string Key => HighlighterKey;
    public int Layer { get; }
    public AreaType AreaType => AreaType.EXACT_RANGE;
    public string AttributeId { get; }
    public ErrorStripeAttributes ErrorStripeAttributes => ErrorStripeAttributes.Empty;
    public bool HasToolTip => false;
    public string ToolTip => null;
    public bool HasErrorStripeToolTip => false;
    public string ErrorStripeToolTip => null;
    public bool HasRichTextTooltip => false;
    public RichTextBlock RichTextToolTip => null;
    public object UserData { get; set; }
    public IGutterMark GutterMark => null;
    public IGutterMarkInfo GutterMarkInfo => null;
    public HihglighterContext Context => null;
  }
}
