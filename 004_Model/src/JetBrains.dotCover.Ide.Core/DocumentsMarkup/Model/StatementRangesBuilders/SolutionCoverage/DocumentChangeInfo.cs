/*
 * Immutable record of one text edit, used to shift statement ranges: the range it replaced in the
 * earlier text, the length of the new range, and whether the new text is empty.
 */
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  public class DocumentChangeInfo
  {
    public TextRange OldRange { get; }
    public int NewRangeLength { get; }
    public bool NewTextIsEmpty { get; }
    public DocumentChangeInfo(TextRange oldRange, int newRangeLength, bool newTextIsEmpty)
    {
      OldRange = oldRange;
      NewRangeLength = newRangeLength;
      NewTextIsEmpty = newTextIsEmpty;
    }
  }
}
