/*
 * Keeps, per edited document, a chain of checksummed states with the text changes made after each
 * one, so coverage data recorded against an older checksum can be mapped onto the current text.
 * Once StartTracking runs, the first change to a document stores its pre-edit state as saved,
 * every edit appends a DocumentChangeInfo to the newest state, and each later save appends a new
 * saved state with line info. GetChanges returns every change from the state matching a checksum
 * onward and then appends the current state, so the next call from the new checksum gets only
 * later edits. One lock guards all per-document data, and callers trim history by passing the
 * counts from GetChangesHistoryLengthBeforeLastSave to ForgetOldChanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
    [SolutionComponent]
    class SolutionCoverageDocumentChangesTracker : ISolutionCoverageDocumentChangesTracker
    {
        /// <summary>
        /// A snapshot of a document identified by its checksums, one per algorithm computed at that
        /// moment; it has no line info, so TryGetLinesInfoByChecksum returns null for it.
        /// </summary>
        class DocumentState
        {
            public IEnumerable<DocumentChecksum> Checksums { get; }

            public DocumentState(IEnumerable<DocumentChecksum> checksums)
            {
                Checksums = checksums;
            }
        }

        /// <summary>
        /// A state taken when the document was saved or first changed; only these carry line info
        /// and count for LastSavedStateIndex and TryGetLatestSavedState.
        /// </summary>
        class SavedDocumentState : DocumentState
        {
            public DocumentLineInfo[] LinesInfo { get; }

            public SavedDocumentState(IEnumerable<DocumentChecksum> checksums, DocumentLineInfo[] linesInfo) : base(checksums)
            {
                LinesInfo = linesInfo;
            }
        }

        /// <summary>
        /// One history step: the state the document had, plus every change made after it until the
        /// next state was added.
        /// </summary>
        class DocumentChangesHistoryItem
        {
            public DocumentState BaseState { get; }
            public IList<DocumentChangeInfo> Changes { get; }

            public DocumentChangesHistoryItem(DocumentState baseState)
            {
                BaseState = baseState;
                Changes = new List<DocumentChangeInfo>();
            }
        }

        /// <summary>
        /// Ordered history of one document, oldest first. A checksum maps to the newest node that
        /// had it, so if edits bring the text back to an earlier checksum, GetChanges starts from
        /// the later node.
        /// </summary>
        class DocumentChangesHistory
        {
            private readonly LinkedList<DocumentChangesHistoryItem> myHistoryItems;
            private readonly IDictionary<DocumentChecksum, LinkedListNode<DocumentChangesHistoryItem>> myChecksumsDictionary;

            public DocumentChangesHistory(DocumentState baseDocumentState)
            {
                myHistoryItems = new LinkedList<DocumentChangesHistoryItem>();
                myChecksumsDictionary = new Dictionary<DocumentChecksum, LinkedListNode<DocumentChangesHistoryItem>>();
                AddState(baseDocumentState);
            }

            public int HistoryLength => myHistoryItems.Count;
            /// <summary>
            /// Position of the newest saved state in the list; it stays 0 while only the base state
            /// is saved, and each forgotten item lowers it by one, down to -1 once that saved state
            /// itself is dropped.
            /// </summary>
            public int LastSavedStateIndex { get; private set; }

            public void AddState(DocumentState documentState)
            {
                var node = myHistoryItems.AddLast(new DocumentChangesHistoryItem(documentState));
                foreach (var checksum in documentState.Checksums)
                {
                    // Overwrites any older node for the same checksum, keeping the newest mapping.
                    myChecksumsDictionary[checksum] = node;
                }

                if (documentState is SavedDocumentState)
                {
                    LastSavedStateIndex = myHistoryItems.Count - 1;
                }
            }

            public void AddChange(DocumentChangeInfo change)
            {
                // Appends to the newest item, since the change happened after the last recorded
                // state.
                myHistoryItems.Last.Value.Changes.Add(change);
            }

            /// <summary>
            /// Yields changes in order from the item whose state has this checksum through the end;
            /// an unknown checksum yields nothing. Example: for [S0:c1, D1:c2] with edit e1 after
            /// S0 and e2 after D1, asking from c1 yields e1, e2 and from c2 only e2.
            /// </summary>
            public IEnumerable<DocumentChangeInfo> GetChanges(DocumentChecksum fromChecksum)
            {
                var historyListNode = myChecksumsDictionary.GetValueSafe(fromChecksum);
                while (historyListNode != null)
                {
                    foreach (var change in historyListNode.Value.Changes)
                        yield return change;
                    historyListNode = historyListNode.Next;
                }
            }

            [CanBeNull]
            public DocumentLineInfo[] TryGetLinesInfoByChecksum(DocumentChecksum checksum)
            {
                var historyListNode = myChecksumsDictionary.GetValueSafe(checksum);
                // Null when the checksum is unknown or belongs to a non-saved state.
                return ((historyListNode?.Value.BaseState as SavedDocumentState)?.LinesInfo);
            }

            [CanBeNull]
            public SavedDocumentState TryGetLatestSavedState()
            {
                if (myHistoryItems.Count == 0)
                {
                    return null;
                }

                // Walks backward so the newest saved state wins.
                for (LinkedListNode<DocumentChangesHistoryItem> node = myHistoryItems.Last; node != null; node = node.Previous)
                    if (node.Value.BaseState is SavedDocumentState result)
                    {
                        return result;
                    }
                return null;
            }

            /// <summary>
            /// Drops up to historyLengthToForget items from the oldest end, stopping early if the
            /// list empties.
            /// </summary>
            public void ForgetOldChanges(int historyLengthToForget)
            {
                while(historyLengthToForget-- > 0 && myHistoryItems.Count > 0)
                {
                    var itemNode = myHistoryItems.First;
                    myHistoryItems.RemoveFirst();
                    foreach (var checksum in itemNode.Value.BaseState.Checksums)
                    {
                        // Removes the mapping only if it still points at the dropped node; a newer
                        // state with the same checksum keeps its entry.
                        if (myChecksumsDictionary[checksum] == itemNode)
                        {
                            myChecksumsDictionary.Remove(checksum);
                        }
                    }

                    // Keeps the index relative to the new head. Example: [S0, D1, S2, D3] has
                    // index 2; forgetting 2 items leaves [S2, D3] with index 0.
                    if (LastSavedStateIndex >= 0)
                    {
                        LastSavedStateIndex--;
                    }
                }
            }
        }

        private readonly ILogger myLogger;
        private readonly DocumentManager myDocumentManager;
        private readonly DocumentManagerOperations myDocumentManagerOperations;
        private readonly IDocumentChecksumsCache myChecksumsCache;
        private readonly IShellLocks myShellLocks;
        /// <summary>
        /// Guards both dictionaries below and the histories they hold.
        /// </summary>
        private readonly object myDocumentChangesAccess = new object();
        /// <summary>
        /// One history per document, created on its first change while tracking; removed when
        /// forgetting empties it or by ForgetAllChanges.
        /// </summary>
        private readonly IDictionary<IDocument, DocumentChangesHistory> myDocumentChangesHistory;
        /// <summary>
        /// Algorithm of the checksum last passed to GetChanges or TryGetLinesInfoByChecksum for a
        /// document; once set, new states compute only that checksum.
        /// </summary>
        private readonly IDictionary<IDocument, Guid> myLastRequestedChecksumAlgorithms;

        public SolutionCoverageDocumentChangesTracker(ILogger logger, Lifetime lifetime, DocumentManager documentManager,
            DocumentManagerOperations documentManagerOperations,
            IDocumentChecksumsCache checksumsCache, IShellLocks shellLocks)
        {
            myLogger = logger;
            myDocumentManager = documentManager;
            myDocumentManagerOperations = documentManagerOperations;
            myChecksumsCache = checksumsCache;
            myShellLocks = shellLocks;
            myDocumentChangesHistory = new Dictionary<IDocument, DocumentChangesHistory>();
            myLastRequestedChecksumAlgorithms = new Dictionary<IDocument, Guid>();

            IsTracking = new Property<bool>(lifetime, "SolutionCoverageDocumentChangesTracker.IsTracking");
            DocumentChanged = new Signal<IDocument>(lifetime, "SolutionCoverageDocumentChangesTracker.DocumentChanged");
        }

        public IProperty<bool> IsTracking { get; }

        /// <summary>
        /// The bracket raises IsTracking and subscribes to saves when tracking starts and undoes
        /// both when trackingLifetime ends; the before-change advice ends with the same lifetime.
        /// </summary>
        public void StartTracking(Lifetime trackingLifetime)
        {
            trackingLifetime.AddBracket(() =>
                {
                    IsTracking.Value = true;
                    myDocumentManagerOperations.AfterDocumentSaved += OnAfterDocumentSaved;
                },
                () =>
                {
                    IsTracking.Value = false;
                    myDocumentManagerOperations.AfterDocumentSaved -= OnAfterDocumentSaved;
                });

            myDocumentManager.BeforeAnyDocumentChanged.Advise(trackingLifetime, OnBeforeAnyDocumentChanged);
        }

        public ISignal<IDocument> DocumentChanged { get; }

        private void OnAfterDocumentSaved(object sender, DocumentSavedEventArgs args)
        {
            lock (myDocumentChangesAccess)
            {
                // Saves of documents not edited while tracking are ignored; their history starts
                // at the first change instead.
                if (!myDocumentChangesHistory.ContainsKey(args.Document))
                {
                    // unknown document, don't track
                    return;
                }

                var checksums = CalculateDocumentChecksums(args.Document);
                // Line info is read after the save, so it matches the checksums computed above.
                var documentState = new SavedDocumentState(checksums, PdbStatementRangesConverter.GetDocumentLinesInfo(args.Document));
                myDocumentChangesHistory[args.Document].AddState(documentState);

                if (myLogger.IsTraceEnabled())
                {
                    myLogger.Trace("Document {0} saved: {1}", args.Document.Moniker, checksums.Select(cs => cs.ToString()).Join(", "));
                }
            }
        }

        private void OnBeforeAnyDocumentChanged(DocumentChange change)
        {
            lock (myDocumentChangesAccess)
            {
                // Runs before the edit is applied, so the base state's checksums and line info
                // describe the text as it was, and it is stored as a saved state.
                if (!myDocumentChangesHistory.ContainsKey(change.Document))
                {
                    // start tracking document changes
                    var checksums = CalculateDocumentChecksums(change.Document);
                    var documentState = new SavedDocumentState(checksums, PdbStatementRangesConverter.GetDocumentLinesInfo(change.Document));
                    myDocumentChangesHistory[change.Document] = new DocumentChangesHistory(documentState);

                    if (myLogger.IsTraceEnabled())
                    {
                        myLogger.Trace(
                            "Document {0} changed for the first time: {1}",
                            change.Document.Moniker, checksums.Select(cs => cs.ToString()).Join(", "));
                    }
                }
            }

            // Subscribes, outside the lock, a handler that records the change once it has been
            // applied; the handler unsubscribes itself.
            change.Document.DocumentChanged += OnAnyDocumentChanged;
        }

        private void OnAnyDocumentChanged(object sender, EventArgs<DocumentChange> args)
        {
            // Unsubscribing first makes the handler run once per before-change notification.
            args.Value.Document.DocumentChanged -= OnAnyDocumentChanged;

            lock (myDocumentChangesAccess)
            {
                if (!myDocumentChangesHistory.ContainsKey(args.Value.Document))
                {
                    // The before-change handler is expected to have created the history for this
                    // document.
                    throw new ApplicationException("Document changes history not found");
                }
                // Only CR, LF and space are trimmed, so a tab-only insertion still counts as
                // non-empty text.
                var text = args.Value.NewText.Trim('\r', '\n', ' ');
                // Example: inserting two spaces and a newline gives a new length of 3 with
                // NewTextIsEmpty true; a pure deletion gives length 0 and empty text.
                var changeInfo = new DocumentChangeInfo(args.Value.OldExtent, args.Value.NewLength, text.IsEmpty());
                myDocumentChangesHistory[args.Value.Document].AddChange(changeInfo);

                if (myLogger.IsTraceEnabled())
                {
                    myLogger.Trace(
                        "Document {0} changed: old_range={1}, new_length={2}," +
                        " new_text_empty={3}",
                        args.Value.Document.Moniker, changeInfo.OldRange,
                        changeInfo.NewRangeLength, changeInfo.NewTextIsEmpty);
                }
            }

            // Fired after the lock is released, once the change is recorded.
            DocumentChanged.Fire(args.Value.Document);
        }

        /// <summary>
        /// Once a consumer has asked about a document, only that algorithm is computed; before that
        /// every known algorithm is, so any later request can match one of them.
        /// </summary>
        private DocumentChecksum[] CalculateDocumentChecksums([NotNull] IDocument document)
        {
            if (myLastRequestedChecksumAlgorithms.TryGetValue(document, out Guid algorithmId))
            {
                // calculate only for last requested checksum algorithm
                return new[] { new DocumentChecksum(algorithmId, myChecksumsCache.GetOrCalculateChecksum(document, algorithmId)) };
            }
            // calculate for all known checksum algorithms
            return KnownDocumentChecksumAlgorithmIds.AllKnownIds
                .Select(id => new DocumentChecksum(id, myChecksumsCache.GetOrCalculateChecksum(document, id))).ToArray();
        }

        public IReadOnlyList<DocumentChangeInfo> GetChanges(IDocument document, DocumentChecksum fromChecksum)
        {
            lock (myDocumentChangesAccess)
            {
                // Remembered so states recorded from now on are checksummed with the same
                // algorithm.
                myLastRequestedChecksumAlgorithms[document] = fromChecksum.AlgorithmId;

                // Documents not changed while tracking have no history and so no changes.
                if (!myDocumentChangesHistory.TryGetValue(document, out var items))
                {
                    return EmptyList<DocumentChangeInfo>.Instance;
                }
                var changes = items.GetChanges(fromChecksum).ToList();
                // No changes, including for an unknown checksum, adds no state, so repeated
                // queries do not grow the history.
                if (changes.IsEmpty())
                {
                    return changes;
                }

                // Appends the current text as a new unsaved state so a later call with the current
                // checksum returns only changes made after this one.
                var checksums = CalculateDocumentChecksums(document);
                var documentState = new DocumentState(checksums);
                items.AddState(documentState);

                return changes;
            }
        }

        public bool TryGetLinesInfoByChecksum(IDocument document, DocumentChecksum checksum, out DocumentLineInfo[] linesInfo)
        {
            lock (myDocumentChangesAccess)
            {
                myLastRequestedChecksumAlgorithms[document] = checksum.AlgorithmId;

                linesInfo = myDocumentChangesHistory.TryGetValue(document, out var historyItems)
                    ? historyItems.TryGetLinesInfoByChecksum(checksum)
                    : null;
                return linesInfo != null;
            }
        }

        public bool TryGetLatestSavedState(IDocument document, out JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.DocumentChecksum checksum, out DocumentLineInfo[] linesInfo)
        {
            lock (myDocumentChangesAccess)
            {
                if (myDocumentChangesHistory.TryGetValue(document, out var historyItems))
                {
                    var savedState = historyItems.TryGetLatestSavedState();
                    if (savedState != null)
                    {
                        // The first checksum is the only one if an algorithm had been requested
                        // when the state was recorded, otherwise the one for the first id in
                        // AllKnownIds.
                        checksum = savedState.Checksums.First();
                        linesInfo = savedState.LinesInfo;
                        return true;
                    }
                }
                checksum = null;
                linesInfo = null;
                return false;
            }
        }

        /// <summary>
        /// Reports, per document, how many history items precede its newest saved state; documents
        /// whose saved state is already first (index 0) or was dropped (-1) are left out.
        /// </summary>
        public IEnumerable<Pair<IDocument, int>> GetChangesHistoryLengthBeforeLastSave()
        {
            var result = new List<Pair<IDocument, int>>();
            lock (myDocumentChangesAccess)
            {
                foreach (var document in myDocumentChangesHistory.Keys)
                {
                    var lastSavedStateIndex = myDocumentChangesHistory[document].LastSavedStateIndex;
                    if (lastSavedStateIndex > 0)
                    {
                        result.Add(Pair.Of(document, lastSavedStateIndex));
                    }
                }
            }
            // The list is filled under the lock, so callers enumerate it without holding the lock.
            return result;
        }

        /// <summary>
        /// Drops the given number of oldest items per document; zero counts and unknown documents
        /// are skipped.
        /// </summary>
        public void ForgetOldChanges(IEnumerable<Pair<IDocument, int>> changesHistoryLengthToForget)
        {
            lock (myDocumentChangesAccess)
            {
                foreach (var pair in changesHistoryLengthToForget)
                {
                    var document = pair.First;
                    var historyLengthToForget = pair.Second;
                    if (historyLengthToForget == 0)
                    {
                        continue;
                    }

                    var changesHistory = myDocumentChangesHistory.GetValueSafe(document, null);
                    if (changesHistory == null)
                    {
                        continue;
                    }

                    if (myLogger.IsTraceEnabled())
                    {
                        myLogger.Trace("Forget {0} history items for document {1}", historyLengthToForget, document.Moniker);
                    }

                    changesHistory.ForgetOldChanges(historyLengthToForget);
                    // An emptied history is removed along with its remembered algorithm, so the
                    // next change starts a fresh history that computes all known checksums.
                    if (changesHistory.HistoryLength == 0)
                    {
                        myDocumentChangesHistory.Remove(document);
                        myLastRequestedChecksumAlgorithms.Remove(document);
                    }
                }
            }
        }

        public void ForgetAllChanges()
        {
            lock (myDocumentChangesAccess)
            {
                // Only histories are cleared; remembered checksum algorithms stay and still limit
                // which checksums new states compute.
                myDocumentChangesHistory.Clear();
            }
        }
    }
}
