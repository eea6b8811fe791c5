/*
 * Extension helpers: one turns a document into per-line start and end offsets, and the other uses
 * those offsets to map 1-based PDB line and column ranges onto document offsets.
 */
using JetBrains.DocumentModel;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
    internal static class PdbStatementRangesConverter
    {
        /// <summary>
        /// One entry per line, holding its start offset and its end offset including the line
        /// break.
        /// </summary>
        public static DocumentLineInfo[] GetDocumentLinesInfo(this IDocument document)
        {
            var linesCount = document.GetLineCount();
            var linesInfo = new System.Collections.Generic.List<DocumentLineInfo>((int) linesCount);
            for (var lineIndex = Int32<DocLine>.O; lineIndex < linesCount; lineIndex++)
            {
                linesInfo.Add(new DocumentLineInfo(
                    document.GetLineStartOffset(lineIndex),
                    document.GetLineEndOffsetWithLineBreak(lineIndex)));
            }
            return linesInfo.ToArray();
        }

        public static TextRange ConvertToDocumentTextRange(
            this PdbRange pdbRange,
            DocumentLineInfo[] documentLinesInfo)
        {
            // A line past the end of the document gives TextRange.InvalidRange, for example when
            // the PDB describes a longer version of the file.
            if (pdbRange.Line > documentLinesInfo.Length || pdbRange.EndLine > documentLinesInfo.Length)
            {
                return TextRange.InvalidRange;
            }

            var startLineInfo = documentLinesInfo[pdbRange.Line - 1];
            var endLineInfo = documentLinesInfo[pdbRange.EndLine - 1];

            var startPosition = System.Math.Min(startLineInfo.StartOffset + pdbRange.Column - 1, startLineInfo.EndOffset);
            var endPosition = System.Math.Min(endLineInfo.StartOffset + pdbRange.EndColumn - 1, endLineInfo.EndOffset);

            return new TextRange(startPosition, endPosition);
        }
    }
}
