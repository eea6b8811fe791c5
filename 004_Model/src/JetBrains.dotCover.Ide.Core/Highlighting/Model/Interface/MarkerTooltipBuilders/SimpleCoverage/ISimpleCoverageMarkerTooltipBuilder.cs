/*
 * Builds a rich-text marker tooltip from the counts of covered and uncovered statements and a flag
 * saying whether all ranges are in normal status.
 */
using JetBrains.UI.RichText;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.SimpleCoverage
{
  public interface ISimpleCoverageMarkerTooltipBuilder
  {
    RichTextBlock BuildTooltip(
      int coveredStatementsCount, int uncoveredStatementsCount, bool allRangesAreNormal);
  }
}
