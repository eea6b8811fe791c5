/*
 * Holds a document line's start and end offsets, set once in the constructor and read-only
 * afterward.
 */
namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
  public class DocumentLineInfo
  {
    public int StartOffset { get; private set; }
    public int EndOffset { get; private set; }

    public DocumentLineInfo(int startOffset, int endOffset)
    {
      StartOffset = startOffset;
      EndOffset = endOffset;
    }
  }
}
