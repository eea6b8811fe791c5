/*
 * Builds the tooltip for a coverage marker whose statements carry unit test coverage details.
 * BuildTooltip first classifies the statements by range status and outdated flags. This picks one
 * opening: an "added" notice, a "changed, previous state" header, or a plain summary. Unless no
 * statement has any covering test, it then appends test counts. These cover the single statement,
 * or each statement up to a cap, and the tooltip ends with a hint to click.
 * CreateCoverageSummaryText gives covered, uncovered or partly covered wording, and
 * CreateCoverageDetailsText gives passed, failed and outdated test counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.UnitTesting;
using JetBrains.ProjectModel;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.MarkerTooltipBuilders.UnitTesting
{
    [SolutionComponent]
    internal class UnitTestsCoverageMarkerTooltipBuilder : IUnitTestsCoverageMarkerTooltipBuilder
    {
        /// <summary>
        /// With more statements than this, the list stops after the fifth and adds "...".
        /// </summary>
        private const int MaxStatementsInTooltip = 5;
        
        private static readonly TextStyle ourBoldTextStyle = new TextStyle {FontStyle = FontStyle.Bold};
        
        [NotNull]
        public RichTextBlock BuildTooltip([NotNull] IEnumerable<StatementCoverageInfo<IUnitTestsCoverageDetails>> statementsCoverageInfo)
        {
            var tooltip = new RichTextBlock();
            
            // The list is built once here because the sequence is walked many times below.
            statementsCoverageInfo = statementsCoverageInfo.AsList();
            
            // All is true for an empty sequence, so empty input also gets the "added" message.
            var isNewDocument = statementsCoverageInfo.All(statementInfo => statementInfo.StatementInfo.RangeStatus == StatementRangeStatus.New);
            
            if (isNewDocument)
            {
                tooltip.Add("Code has been added since the last coverage analysis");
                return tooltip;
            }
            
            var isChangedDocument = statementsCoverageInfo.Any(statementInfo => statementInfo.StatementInfo.RangeStatus == StatementRangeStatus.Outdated);
            var isUpdatedMethod = statementsCoverageInfo.Any(statementInfo => statementInfo.CoverageDetails.Outdated);
            var isModifiedRange = statementsCoverageInfo.Any(statementInfo => statementInfo.StatementInfo.RangeStatus == StatementRangeStatus.Modified || statementInfo.StatementInfo.RangeStatus == StatementRangeStatus.New);
            
            if (isChangedDocument || isModifiedRange || isUpdatedMethod)
            {   
                // Statements added since the analysis have no previous state, so they are left out
                // of the previous-state summary. At least one remains, since the all-new case
                // returned earlier.
                var notNewStatements = statementsCoverageInfo.Where(statementInfo => statementInfo.StatementInfo.RangeStatus != StatementRangeStatus.New).AsList();
                
                // Document beats Method, which beats Code. For example, one Outdated range plus
                // outdated coverage details gives "Document".
                var codeKind = isChangedDocument ? "Document" : isUpdatedMethod ? "Method" : "Code";
                tooltip.Add(new RichText(codeKind).Append(" has been changed since the last coverage analysis."));
                tooltip.Add(" ");
                tooltip.Add(new RichText("Previous state: ", ourBoldTextStyle).Append(CreateCoverageSummaryText(notNewStatements)));
            }
            else
            {
                tooltip.Add(CreateCoverageSummaryText(statementsCoverageInfo));
            }

            // When no statement has any covering test, the tooltip ends after the summary, without
            // details or the click hint.
            if (statementsCoverageInfo.All(statementInfo => statementInfo.CoverageDetails.TotalTestsCount == 0))
            {
                return tooltip;
            }
            
            // Add empty row
            tooltip.Add(" ");

            
            
            // A single statement gets its test counts directly, with no "Statement 1" prefix.
            if (statementsCoverageInfo.IsSingle())
            {
                tooltip.Add(CreateCoverageDetailsText(statementsCoverageInfo.Single().CoverageDetails));
            }
            else
            {
                var statementNumber = 0;
                foreach (var statementInfo in statementsCoverageInfo)
                {
                    statementNumber++;
                    // For example, 7 statements give lines for statements 1 to 5, then "...".
                    if (statementNumber > MaxStatementsInTooltip)
                    {
                        tooltip.Add("...");
                        break;
                    }
                        
                    var statementInfoText = new RichText($"Statement {statementNumber} ");

                    if (statementInfo.StatementInfo.RangeStatus == StatementRangeStatus.New)
                    {
                        statementInfoText.Append("added");
                    }
                    else
                    {
                        
                        // A modified statement's counts come from before the edit, so they are
                        // prefixed as previous state.
                        if (statementInfo.StatementInfo.RangeStatus == StatementRangeStatus.Modified)
                            statementInfoText.Append("changed. ").Append("Previous state: ");
                        
                        if (statementInfo.CoverageDetails.TotalTestsCount > 0)
                        {
                            statementInfoText.Append("covered: ");
                            statementInfoText.Append(CreateCoverageDetailsText(statementInfo.CoverageDetails));
                        }
                        else
                        {
                            statementInfoText.Append("uncovered");
                        }
                    }

                    tooltip.Add(statementInfoText);
                }
            }

            tooltip.Add(" ");
            tooltip.Add($"(click to see the tests)");
            return tooltip;
        }
        
        private static RichText CreateCoverageSummaryText(IEnumerable<StatementCoverageInfo<IUnitTestsCoverageDetails>> statements)
        {
            var coverageSummaryText = new RichText();

            statements = statements.AsList();
            // One statement reads "Statement covered by tests". Several read, for example with 3
            // statements of which 2 have tests, "3 statements partly covered by tests".
            if (statements.IsSingle())
            {
                var statement = statements.Single();
                coverageSummaryText.Append($"Statement ").Append(statement.CoverageDetails.TotalTestsCount > 0 ? "covered" : "uncovered");
            }
            else
            {
                var totalCoveredStatements = statements.Count(st => st.CoverageDetails.TotalTestsCount > 0);
                var totalUncoveredStatements = statements.Count(st => st.CoverageDetails.TotalTestsCount == 0);

                var coverageSummaryCaption = totalUncoveredStatements == 0 ? "covered" :
                                             totalCoveredStatements == 0 ? "uncovered" : "partly covered";

                coverageSummaryText
                    .Append(statements.Count().ToString(), ourBoldTextStyle)
                    .Append(" statements ", TextStyle.Default).Append(coverageSummaryCaption);
            }
            coverageSummaryText.Append(" by tests");

            return coverageSummaryText;
        }

        private static RichText CreateCoverageDetailsText(IUnitTestsCoverageDetails coverageDetails)
        {
            var text = new RichText();

            // Passed is total minus failed, while outdated tests are listed separately. For
            // example, total 5, failed 1 and outdated 2 gives "4 tests passed, 1 test failed, 2
            // tests outdated".
            var passedTestsCount = coverageDetails.TotalTestsCount - coverageDetails.FailedTestsCount;
            
            if (passedTestsCount > 0)
            {
                text.Append(CreateTestsCountText(passedTestsCount)).Append(" passed", ourBoldTextStyle);
            }

            if (coverageDetails.FailedTestsCount > 0)
            {
                if (!text.IsEmpty)
                {
                    // The comma is added only after an earlier part, so the text never starts with
                    // a separator.
                    text.Append(", ", TextStyle.Default);
                }

                text.Append(CreateTestsCountText(coverageDetails.FailedTestsCount)).Append(" failed", ourBoldTextStyle);
            }


            if (coverageDetails.OutdatedTestsCount > 0)
            {
                if (!text.IsEmpty)
                {
                    text.Append(", ", TextStyle.Default);
                }

                text.Append(CreateTestsCountText(coverageDetails.OutdatedTestsCount)).Append(" outdated", ourBoldTextStyle);
            }

            return text;
        }

        private static RichText CreateTestsCountText(int testsCount)
        {
            // A null interpolates as empty, so 1 gives "1 test" and 3 gives "3 tests".
            return new RichText($"{testsCount}", ourBoldTextStyle).Append($" test{(testsCount == 1 ? null : "s")}");
        }
    }
}
