/*
 * Holds a document's statement ranges together with the checksum they were matched against. The
 * ranges are sorted by start offset, and nested statements sit in their own sorted lists. Reset
 * swaps in a new list and checksum under the write lock and fires StatementRangesChanged. Queries
 * use binary search to find the ranges overlapping a text range. The signal lives on the
 * collection's own lifetime, which Dispose ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
    internal class DocumentStatementRangesCollection : IDocumentStatementRangesCollection, IDisposable
    {
        /// <summary>
        /// A reentrant read/write lock that prefers writers. Reset takes the write side, and the
        /// read side is exposed through ReadLock; the query methods do not take it themselves.
        /// </summary>
        protected ReadWriteLock Lock { get; }
        private readonly LifetimeDefinition myLifetimeDefinition;
        
        public Lifetime Lifetime => myLifetimeDefinition.Lifetime;
        public ISync ReadLock => Lock.ReadLock;

        /// <summary>
        /// The signal is made read-only except for holders of this token, so subscribers can listen
        /// but only RaiseStatementRangesChangedSignal can fire it.
        /// </summary>
        private readonly StandardPreconditions.ReadonlyToken myReadonlyToken;
        
        public ISignal<StatementRangesChangedEventArgs> StatementRangesChanged { get; }
            
        private DocumentChecksum myDocumentChecksum;
        public DocumentChecksum DocumentChecksum
        {
            get => myDocumentChecksum;
            protected set => myDocumentChecksum = value;
        }
        
        private IList<StatementTextRange> mySortedStatementRangesList;
        protected IList<StatementTextRange> SortedStatementRangesList => mySortedStatementRangesList;

        public DocumentStatementRangesCollection(
            DocumentChecksum documentChecksum,
            IEnumerable<StatementTextRange> sortedStatementRanges)
        {
            myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Definition);
            
            Lock = new ReentrantWriterPreferenceReadWriteLock();

            myDocumentChecksum = documentChecksum;
            // The input is copied into a new List, so later changes to the caller's list do not
            // reach the collection.
            mySortedStatementRangesList = new List<StatementTextRange>(sortedStatementRanges);

            myReadonlyToken = new StandardPreconditions.ReadonlyToken("DocumentStatementRangesCollection.ReadonlyToken");
            StatementRangesChanged = new Signal<StatementRangesChangedEventArgs>(myLifetimeDefinition.Lifetime, "DocumentStatementRangesCollection.StatementRangesChanged")
                .EnsureReadonly(myLifetimeDefinition.Lifetime, myReadonlyToken);
        }

        public void Reset(DocumentChecksum documentChecksum, IEnumerable<StatementTextRange> sortedStatementRanges)
        {
            using (Lock.WriteLock.Using())
            {
                myDocumentChecksum = documentChecksum;
                // The list reference is replaced rather than edited, so an enumeration still
                // holding the old list is not disturbed.
                mySortedStatementRangesList = new List<StatementTextRange>(sortedStatementRanges);

                // The change signal fires while the write lock is still held.
                OnReset();
            }
        }
        
        public IEnumerable<IStatementTextRange> GetStatementRangesOver(TextRange textRange)
        {
            // The current list is captured when this method is called. Enumeration is lazy, but a
            // later Reset does not change a query already obtained.
            return GetStatementRangesOverRec(textRange, SortedStatementRangesList);
        }
        
        private static IEnumerable<StatementTextRange> GetStatementRangesOverRec(
            TextRange textRange,
            IList<StatementTextRange> sortedStatementRangesList)
        {
            // Example with ranges [0,10), [10,20), [30,40) and textRange [15,35). The first range
            // not ending at or before 15 is index 1, and the last one starting before 35 is index
            // 2, so indices 1 and 2 are visited.
            var firstRangeSearchResult = FindRange(sortedStatementRangesList, textRange.StartOffset);
            var firstRangeIndex = firstRangeSearchResult.NearestIndexNotBelowTargetOrCount;
            // Reached when the list is empty or every range ends at or before the start.
            if (firstRangeIndex == sortedStatementRangesList.Count)
            {
                yield break;
            }

            // Very small gap here: it's possible that at a specified position there is no statement range,
            // but we'll report a statement range starting from that point and ending way after, where the 
            // last statement range begins - not very accurate, but shouldn't lead to bad results.
            var lastRangeIndex = FindRange(sortedStatementRangesList, textRange.EndOffset).NearestIndexNotAboveTargetOrMinus1;
            // The text range falls in a gap. For example, [22,28) with the ranges above gives a
            // first index of 2 and a last index of 1, so nothing is returned.
            if (lastRangeIndex < firstRangeIndex)
            {
                yield break;
            }

            for (var i = firstRangeIndex; i <= lastRangeIndex; i++)
            {
                var statementTextRange = sortedStatementRangesList[i];
                
                if (i > firstRangeIndex && i < lastRangeIndex || statementTextRange.NestedStatements.IsNullOrEmpty())
                {
                    // Middle ranges, with no nested statements, are returned as is,
                    // because they already are inside the specified text range.
                    yield return statementTextRange;
                    continue;
                }
                
                // First and last ranges can be only partially inside the specified text range and can
                // contain nested statements. If so, getting only those nested statements, which are
                // contained within the specified text range as well.

                var nestedStatementRangesOverRec = GetStatementRangesOverRec(textRange, statementTextRange.NestedStatements).AsList();

                // The copy keeps the outer range whole but narrows its nested list; the stored
                // range is left unchanged.
                yield return new StatementTextRange(
                    statementTextRange.TextRange,
                    statementTextRange.StatementId,
                    statementTextRange.IsValid,
                    nestedStatementRangesOverRec);
            }
        }

        /// <summary>
        /// Orders each range against position. It returns -1 when the range ends at or before
        /// position, 0 when position lies inside the range after its start, and 1 when the range
        /// starts at or after position. For example, [10,20) gives -1 against 20, 0 against 15 and
        /// 1 against 10.
        /// </summary>
        private static BinarySearchResult<StatementTextRange> FindRange(IList<StatementTextRange> sortedStatementRangesList, int position)
        {
            return BinarySearchUtil.BinarySearchEx(
                sortedStatementRangesList, 
                statementRange =>
                {
                    if (statementRange.TextRange.EndOffset <= position)
                        return -1;
                    if (statementRange.TextRange.StartOffset < position)
                        return 0;
                    return 1;
                });
        }
        
        /// <summary>
        /// Returns the live list, with no copy and no lock.
        /// </summary>
        public IEnumerable<IStatementTextRange> GetAllStatementRanges()
        {
            return SortedStatementRangesList;
        }

        /// <summary>
        /// Virtual hook that Reset runs inside the write lock; the base version reports that all
        /// statements changed.
        /// </summary>
        protected virtual void OnReset()
        {
            RaiseStatementRangesChangedSignal(StatementRangesChangedEventArgs.AllStatementsChanged);
        }

        protected void RaiseStatementRangesChangedSignal(StatementRangesChangedEventArgs args)
        {
            StatementRangesChanged.Fire(args, myReadonlyToken);
        }

        /// <summary>
        /// Ending the lifetime also ends the signal created on it.
        /// </summary>
        public void Dispose()
        {
            myLifetimeDefinition.Terminate();
        }
    }
}
