/*
 * Builds a rich-text marker tooltip from statement coverage info with unit-test-based details, so
 * the tooltip can use test counts and covering tests.
 */
using System.Collections.Generic;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.UI.RichText;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.UnitTesting
{
  public interface IUnitTestsCoverageMarkerTooltipBuilder
  {
    RichTextBlock BuildTooltip(
      IEnumerable<StatementCoverageInfo<IUnitTestsCoverageDetails>> statementsCoverageInfo);
  }
}
