/*
 * Keeps a document's sorted statement ranges in step with edits made after coverage was recorded.
 * Edit notifications for this document are grouped over a 50 ms window. Each grouped batch chains
 * one update onto the shell task scheduler, so updates run one after another. An update reads the
 * tracker's pending changes and patches the range list for each change. It then replaces the
 * stored checksum with the document's current one and signals which statement ids changed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Collections.Viewable;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Collections;
using JetBrains.Util.Concurrency;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  internal class SolutionCoverageDocumentStatementRangesCollection : DocumentStatementRangesCollection
  {
    public SolutionCoverageDocumentStatementRangesCollection(
      DocumentChecksum documentChecksum,
      IEnumerable<StatementTextRange> sortedStatementRanges,
      IDocument document,
      ISolutionCoverageDocumentChangesTracker documentChangesTracker,
      IDocumentChecksumsCache documentChecksumsCache,
      IShellLocks shellLocks)
      : base(documentChecksum, sortedStatementRanges)
    {
      myDocument = document;
      myDocumentChangesTracker = documentChangesTracker;
      myDocumentChecksumsCache = documentChecksumsCache;
      myShellLocks = shellLocks;

      // Tail of the update chain; each batch appends a continuation that runs only after the
      // previous one ran to completion.
      var applyDocumentChangesAsync = Task.CompletedTask;

      // Coalesces bursts of notifications, for example several keystrokes within 50 ms, into one
      // outgoing event and so one update.
      var documentChangedGroupingEvent = myShellLocks.CreateGroupingEvent(
          Lifetime,
          "SolutionCoverageDocumentStatementRangesCollection.DocumentChanged",
          TimeSpan.FromMilliseconds(50),
          null);
      documentChangedGroupingEvent.Outgoing.Advise(Lifetime, _ =>
      {
        applyDocumentChangesAsync = applyDocumentChangesAsync.ContinueWith(
            t =>
            {
              if (ApplyCurrentDocumentChanges(out var changedStatements))
              {
                RaiseStatementRangesChangedSignal(new StatementRangesChangedEventArgs(changedStatements));
              }
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            myShellLocks.Tasks.Scheduler);
      });

      myDocumentChangesTracker.DocumentChanged.Advise(Lifetime, changedDocument =>
      {
        // The tracker reports changes for every document, so only events for this exact instance
        // feed the grouping event.
        if (ReferenceEquals(changedDocument, document))
        {
          documentChangedGroupingEvent.FireIncomingDontProlongate();
        }
      });

      // Brings the ranges up to date with edits made before construction; the changed set is
      // discarded and no signal is raised here.
      ApplyCurrentDocumentChanges(out _);
    }

    protected override void OnReset()
    {
      // Re-syncs ranges and checksum with the current text before the base reset runs.
      ApplyCurrentDocumentChanges(out _);

      base.OnReset();
    }

    private bool ApplyCurrentDocumentChanges(out IReadOnlySet<StatementId> changedStatements)
    {
      // The shell read lock keeps the document stable while the collection's write lock guards the
      // range list and checksum being changed.
      using (myShellLocks.UsingReadLock())
      using (Lock.WriteLock.Using())
      {
        var changes = myDocumentChangesTracker.GetChanges(myDocument, DocumentChecksum);

        // Nothing to apply: the checksum stays as it is, false is returned, and callers raise no
        // signal.
        if (changes.IsEmpty())
        {
          changedStatements = EmptySet<StatementId>.Instance;
          return false;
        }

        changedStatements = new JetHashSet<StatementId>();

        foreach (var changeInfo in changes)
        {
          // Changes are applied in the order returned, each mutating the list in place; the cast
          // below holds because the set was just created as a JetHashSet.
          StatementRangesUpdater.UpdateStatementRangesList(
            SortedStatementRangesList,
            changeInfo.OldRange,
            changeInfo.NewRangeLength,
            changeInfo.NewTextIsEmpty,
            getNextSyntheticStatementIndex: () => myNextSyntheticStatementIndex++,
            (JetHashSet<StatementId>)changedStatements);
        }

        // Recomputed with the same algorithm, so the checksum passed to GetChanges later describes
        // the text these ranges now match.
        var checksumBytes = myDocumentChecksumsCache.GetOrCalculateChecksum(myDocument, DocumentChecksum.AlgorithmId);
        DocumentChecksum = new DocumentChecksum(DocumentChecksum.AlgorithmId, checksumBytes);

        return true;
      }
    }

    private readonly IDocument myDocument;
    private readonly ISolutionCoverageDocumentChangesTracker myDocumentChangesTracker;
    private readonly IDocumentChecksumsCache myDocumentChecksumsCache;
    private readonly IShellLocks myShellLocks;
    /// <summary>
    /// Post-incremented by the updater callback, giving 0, then 1, and so on; it is never reset, so
    /// synthetic indices are not reused by this instance.
    /// </summary>
    private int myNextSyntheticStatementIndex;
  }
}
