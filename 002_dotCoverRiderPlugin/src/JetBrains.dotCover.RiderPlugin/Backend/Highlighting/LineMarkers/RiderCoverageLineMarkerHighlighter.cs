/*
 * Describes one coverage line marker over an exact document range. It holds what two other parts
 * read: the shape, faded flag, attribute id and range, which the model creator sends to the
 * frontend, and the statement coverage details, which the covering-tests provider uses to find a
 * line's tests. Attributes are resolved from the registry once, at construction. It draws at the
 * fixed layer 7000, is always valid, and offers only a rich-text tooltip.
 */
using System.Collections.Generic;
using JetBrains.Application.Threading;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.ReSharper.Host.Features.Icons;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Search;
using JetBrains.ReSharper.Host.Features.UnitTesting;
using JetBrains.Rider.Model;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.ReSharper.UnitTestFramework.UI;
using JetBrains.ReSharper.Psi;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.Highlighting.LineMarkers
{
  internal class RiderCoverageLineMarkerHighlighter : IHighlighter
  {
    private const string HighlighterKey = "RiderCoverageLineMarkerHighlighter";

    public RiderCoverageLineMarkerHighlighter(
      TextRange range, IDocument document, string attributeId,
      IHighlightingAttributeRegistry highlightingAttributeRegistry,
      IEnumerable<IStatementCoverageDetails> statementsCoverageDetails,
      RdDotCoverLineMarkerShape lineMarkerShape,
      bool faded, RichTextBlock toolTip)
    {
      Range = range;
      Document = document;
      AttributeId = attributeId;
      Attributes = highlightingAttributeRegistry.GetAttributes(attributeId);
      StatementsCoverageDetails = statementsCoverageDetails;
      LineMarkerShape = lineMarkerShape;
      Faded = faded;
      RichTextToolTip = toolTip;
    }

    public TextRange Range { get; }
    public bool IsValid => true;
    public IDocument Document { get; }
    public HighlighterAttributes Attributes { get; }
    public string Key => HighlighterKey;
    public int Layer => 7000;
    public AreaType AreaType => AreaType.EXACT_RANGE;
    public string AttributeId { get; }
    public ErrorStripeAttributes ErrorStripeAttributes => ErrorStripeAttributes.Empty;
    public bool HasToolTip => false;
    public string ToolTip => null;
    public bool HasErrorStripeToolTip => false;
    public string ErrorStripeToolTip => null;
    /// <summary>
    /// The tooltip provider sends the tooltip HTML only when this is true, which is when a non-null
    /// tooltip was passed in.
    /// </summary>
    public bool HasRichTextTooltip => RichTextToolTip != null;
    public RichTextBlock RichTextToolTip { get; }
    public object UserData { get; set; }
    public IGutterMark GutterMark => null;
    public IGutterMarkInfo GutterMarkInfo => null;
    public HihglighterContext Context => null;
    public RdDotCoverLineMarkerShape LineMarkerShape { get; }
    public bool Faded { get; }
    /// <summary>
    /// Kept as the enumerable that was passed in; the covering-tests loader enumerates it once when
    /// it starts loading.
    /// </summary>
    public IEnumerable<IStatementCoverageDetails> StatementsCoverageDetails { get; }
  }
}
