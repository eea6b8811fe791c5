/*
 * Builds the rich-text tooltip for a coverage marker from counts of covered and uncovered
 * statements. A one-line summary is built first. It is shown alone when every range is normal.
 * Otherwise it goes under a notice that the document changed, labelled as the previous state.
 * Count phrases come from CreateStatementsCountText: a bold number followed by the word
 * "statement" or "statements".
 */
using System.Drawing;
using JetBrains.Application.Settings;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.SimpleCoverage;
using JetBrains.ProjectModel;
using JetBrains.UI.RichText;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.MarkerTooltipBuilders.SimpleCoverage
{
    [SolutionComponent]
    internal class SimpleCoverageMarkerTooltipBuilder : ISimpleCoverageMarkerTooltipBuilder
    {
        private static readonly TextStyle ourBoldTextStyle = new TextStyle {FontStyle = FontStyle.Bold};
       
        public RichTextBlock BuildTooltip(int coveredStatementsCount, int uncoveredStatementsCount, bool allRangesAreNormal)
        {
            var tooltip = new RichTextBlock();
            
            var coverageSummaryText = new RichText();

            // Exactly one statement in total gets wording without a number, e.g. "Statement
            // covered".
            if (coveredStatementsCount + uncoveredStatementsCount == 1)
            {
                coverageSummaryText.Append("Statement ").Append(coveredStatementsCount > 0 ? "covered" : "uncovered");
            }
            else
            {
                // Each part appears only if its count is positive. For example, 3 covered and 1
                // uncovered gives "3 statements covered, 1 statement uncovered", while 0 and 0
                // leaves the summary empty.
                if (coveredStatementsCount > 0)
                {
                    coverageSummaryText.Append(CreateStatementsCountText(coveredStatementsCount)).Append(" covered");
                }
                if (uncoveredStatementsCount > 0)
                {
                    if (!coverageSummaryText.IsEmpty)
                    {
                        // The separator uses the default style so it is not bold.
                        coverageSummaryText.Append(", ", TextStyle.Default);
                    }
                    coverageSummaryText.Append(CreateStatementsCountText(uncoveredStatementsCount)).Append(" uncovered");
                }
            }

            // Any non-normal range makes the counts describe the state before the edit, so they
            // are labelled as previous.
            if (!allRangesAreNormal)
            {
                tooltip.Add("Document has been changed since the last coverage analysis.");
                tooltip.Add(" ");
                tooltip.Add(new RichText("Previous state: ",ourBoldTextStyle).Append(coverageSummaryText));
            }
            else
            {
                tooltip.Add(coverageSummaryText);
            }

            return tooltip;
        }

        private static RichText CreateStatementsCountText(int statementsCount)
        {
            // A null interpolates as an empty string, giving "1 statement" but "2 statements".
            return new RichText(statementsCount.ToString(), ourBoldTextStyle).Append($" statement{(statementsCount == 1 ? null : "s")}");
        }

    }
}
