/*
 * Turns coverage line-marker highlighters into frontend line-marker models, carrying the shape,
 * faded flag, attribute id and offsets. Its priority is one above the standard line-marker
 * creators.
 */
using System;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.UI;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.ReSharper.Host.Features.Icons;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.Highlighting.LineMarkers
{
  [SolutionComponent]
  internal class RiderCoverageLineMarkerModelCreator : IRiderHighlighterModelCreator
  {
    public bool Accept(IHighlighter highlighter)
    {
      return highlighter is RiderCoverageLineMarkerHighlighter;
    }

    public int Priority => HighlighterModelCreatorPriorities.LINE_MARKERS + 1;

    public HighlighterModel CreateModel(long id,
      DocumentVersion documentVersion,
      IHighlighter highlighter,
      int shift)
    {
      if (!(highlighter is RiderCoverageLineMarkerHighlighter lineMarkerHighlighter))
        throw new ApplicationException("Incorrect highlighter type");
      
      // A nonzero shift yields no model.
      if (shift != 0)
        return null;
      
      return new RdDotCoverLineMarkerModel(lineMarkerHighlighter.LineMarkerShape, lineMarkerHighlighter.Faded, 0, true,
        documentVersion, null, id, lineMarkerHighlighter.AttributeId, lineMarkerHighlighter.Range.StartOffset,
        lineMarkerHighlighter.Range.EndOffset);
    }
  }
}
