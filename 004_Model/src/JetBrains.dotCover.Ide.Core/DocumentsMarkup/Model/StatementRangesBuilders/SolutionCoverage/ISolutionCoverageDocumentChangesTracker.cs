/*
 * Tracks document edits while tracking is on, which StartTracking begins under the given lifetime,
 * so that data built against an older document checksum can be related to later text.
 * DocumentChanged reports each edited document. Changes and per-line info are looked up from a
 * starting checksum, and the latest saved state can be read as a checksum plus line info.
 */
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  public interface ISolutionCoverageDocumentChangesTracker
  {
    IProperty<bool> IsTracking { get; }
    
    void StartTracking(Lifetime trackingLifetime);

    ISignal<IDocument> DocumentChanged { get; }

    IReadOnlyList<DocumentChangeInfo> GetChanges(IDocument document, DocumentChecksum fromChecksum);
    /// <summary>
    /// Try pattern: returns false when no line info is known for that checksum, leaving the out
    /// value unusable.
    /// </summary>
    bool TryGetLinesInfoByChecksum(IDocument document, DocumentChecksum checksum, out DocumentLineInfo[] linesInfo);
    bool TryGetLatestSavedState(
      IDocument document, out DocumentChecksum checksum, out DocumentLineInfo[] linesInfo);

    /// <summary>
    /// Its result type matches ForgetOldChanges' parameter, so its pairs of document and history
    /// length can be passed straight back to trim that history.
    /// </summary>
    IEnumerable<Pair<IDocument, int>> GetChangesHistoryLengthBeforeLastSave();
    void ForgetOldChanges(IEnumerable<Pair<IDocument, int>> changesHistoryLengthToForget);

    void ForgetAllChanges();
  }
}
