/*
 * Builds, for one document, a collection of statement text ranges from the PDB statement data in a
 * coverage snapshot container, and keeps that collection current. BuildStatementRangesAsync starts
 * a build. PDB ranges are fetched on a free thread, then matched against the document's current
 * checksum under a read lock and converted into offset ranges sorted by start. The first build
 * creates the collection. Later rebuilds are triggered by the snapshot's PDB-ranges-changed signal
 * or by edits to the document, and they call Reset on that same collection through a sequential
 * invoker. Every subscription is bound to the lifetime passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Application.changes;
using JetBrains.Collections;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using JetBrains.Util.Threading;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
    [SolutionComponent]
    internal class DocumentStatementRangesBuilder : IDocumentStatementRangesBuilder
    {
        private readonly ILogger myLogger;
        private readonly ChangeManager myChangeManager;
        private readonly DocumentManager myDocumentManager;
        /// <summary>
        /// Gives the document's checksum under a chosen algorithm id; it is compared with checksums
        /// stored alongside PDB ranges.
        /// </summary>
        private readonly IDocumentChecksumsCache myDocumentChecksumsCache;
        /// <summary>
        /// Supplies the reentrancy guard, the read lock, the task schedulers and the grouping event
        /// used throughout this class.
        /// </summary>
        private readonly IShellLocks myShellLocks;

        public DocumentStatementRangesBuilder(
            ILogger logger,
            ChangeManager changeManager,
            DocumentManager documentManager,
            IDocumentChecksumsCache documentChecksumsCache,
            IShellLocks shellLocks)
        {
            myLogger = logger;
            myChangeManager = changeManager;
            myDocumentManager = documentManager;
            myDocumentChecksumsCache = documentChecksumsCache;
            myShellLocks = shellLocks;
        }

        public Task<IDocumentStatementRangesCollection> BuildStatementRangesAsync(
            Lifetime lifetime,
            IDocument document,
            FileSystemPath documentFilePath,
            ILightContainer coverageSnapshotContainer)
        {
            // The caller must already be inside the shell's reentrancy guard; this asserts it and
            // does not acquire it.
            myShellLocks.ReentrancyGuard.AssertGuarded();

            // The PDB ranges provider, the change signal, its receiver and the workspace context
            // are resolved from the snapshot container rather than injected, so they are the ones
            // belonging to that snapshot.
            var pdbStatementRangesProvider = coverageSnapshotContainer.GetComponent<IPdbStatementRangesProvider>();
            var documentsMarkupSignalsProvider = coverageSnapshotContainer.GetComponent<IDocumentsMarkupSignalsProvider>();
            var workspaceSignalReceiver = coverageSnapshotContainer.GetComponent<IWorkspaceSignalReceiver>();
            var workspaceContext = coverageSnapshotContainer.GetComponent<IWorkspaceContext>();

            var buildStatementRangesTask = BuildDocumentStatementRangesByPdbStatementRangesAsync(
                    lifetime,
                    document,
                    documentFilePath,
                    workspaceContext,
                    pdbStatementRangesProvider);
                
            // Faults are logged here. The continuations below run only on success, so a failed
            // build creates no collection, and the task returned to the caller ends canceled
            // rather than faulted.
            buildStatementRangesTask.ContinueWith(
                t => myLogger.LogAggregatedException(t.Exception),
                TaskContinuationOptions.OnlyOnFaulted
            );

            // Creates the initial collection from the first build result on the shell task
            // scheduler. Rebuilds continue from this task to reach the same collection instead of
            // creating a new one.
            var createCollectionAsync = buildStatementRangesTask.ContinueWith(
                    buildTask =>
                    {
                        var documentChecksum = buildTask.Result.DocumentChecksum;
                        var sortedStatementRangesList = buildTask.Result.SortedStatementRangesList;
                        return CreateDocumentStatementRangesCollection(
                            document, documentChecksum, workspaceContext, sortedStatementRangesList);
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnRanToCompletion,
                    myShellLocks.Tasks.Scheduler
                );

            // Each rebuild repeats the build and then resets the existing collection. Requests go
            // through a SequentialTasksInvocator on the guarded main-thread scheduler, and once
            // the lifetime is terminated a request returns a completed task without building.
            var rebuildInvocator = new SequentialTasksInvocator(
                myShellLocks.Tasks.GuardedMainThreadScheduler,
                () =>
                {
                    if (lifetime.IsTerminated)
                    {
                        return TaskEx.CompletedTask;
                    }
            
                    var rebuildTask = BuildDocumentStatementRangesByPdbStatementRangesAsync(
                        lifetime,
                        document,
                        documentFilePath,
                        workspaceContext,
                        pdbStatementRangesProvider);
                
                    // Rebuild faults are logged the same way. The reset below is then skipped, and
                    // the collection keeps its previous ranges.
                    rebuildTask.ContinueWith(
                        t => myLogger.LogAggregatedException(t.Exception),
                        TaskContinuationOptions.OnlyOnFaulted
                    );

                    return rebuildTask.ContinueWith(
                        completedRebuildTask =>
                        {
                            var documentChecksum = completedRebuildTask.Result.DocumentChecksum;
                            var sortedStatementRangesList = completedRebuildTask.Result.SortedStatementRangesList;
            
                            // Continuing from createCollectionAsync means a rebuild that finishes
                            // before the initial collection exists still resets it once it is
                            // created. If creation failed or was canceled, there is nothing to
                            // reset and this step is skipped. AttachedToParent makes this a child
                            // of the enclosing continuation, so the task returned to the invocator
                            // completes only after Reset has run.
                            createCollectionAsync.ContinueWith(
                                createCollectionTask =>
                                {
                                    var documentStatementRangesCollection = createCollectionTask.Result;
                                    documentStatementRangesCollection.Reset(documentChecksum, sortedStatementRangesList);
                                },
                                CancellationToken.None,
                                TaskContinuationOptions.AttachedToParent | TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled,
                                myShellLocks.Tasks.Scheduler
                            );
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.OnlyOnRanToCompletion,
                        myShellLocks.Tasks.Scheduler
                    );
                });

            // Rebuilds whenever the snapshot reports that its PDB statement ranges changed; the
            // subscription ends with the lifetime.
            documentsMarkupSignalsProvider.GetPdbStatementRangesChangedSignalId().Advise(
                lifetime,
                workspaceSignalReceiver,
                rebuildInvocator.BeginInvoke);
            
            // Edits to the document trigger rebuilds as well, coalesced by
            // AttachRebuildEventToDocumentChanges.
            AttachRebuildEventToDocumentChanges(lifetime, document, workspaceContext, rebuildInvocator.BeginInvoke);

            // Exposes the concrete collection as the interface. ExecuteSynchronously runs the cast
            // inline on the completing thread, and a failed or canceled creation leaves this task
            // canceled.
            var collectionWrappedToIDocumentStatementRangesCollectionAsync = createCollectionAsync.ContinueWith(
                t => (IDocumentStatementRangesCollection) t.Result,
                TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously
            );
            
            return collectionWrappedToIDocumentStatementRangesCollectionAsync;
        }

        /// <summary>
        /// Subscribes to change-manager notifications and, for changes to this document, fires a
        /// grouping event that calls rebuildEventHandler.
        /// </summary>
        protected virtual void AttachRebuildEventToDocumentChanges(
            Lifetime lifetime,
            IDocument document,
            IWorkspaceContext workspaceContext,
            Action rebuildEventHandler)
        {
            // The 50 ms grouping window coalesces bursts of edits, such as typing, into fewer
            // rebuild calls.
            var documentChangedGroupingEvent = myShellLocks.CreateGroupingEvent(
                lifetime,
                "DocumentStatementRangesBuilder.DocumentChanged",
                TimeSpan.FromMilliseconds(50),
                rebuildEventHandler
            );
            
            myChangeManager.Changed2.Advise(lifetime, args =>
            {
                // Only a ProjectFileDocumentChange that refers to this exact document instance
                // fires the event. Changes without such an entry, and changes to other documents,
                // are ignored.
                var projectFileDocumentChange = args.ChangeMap.GetChange<ProjectFileDocumentChange>(myDocumentManager.ChangeProvider);
                if (projectFileDocumentChange == null)
                {
                    return;
                }

                if (projectFileDocumentChange.Document == document)
                {
                    documentChangedGroupingEvent.FireIncomingDontProlongate();
                }
            });
        }
        
        /// <summary>
        /// Result of one build: the checksum the ranges were matched against, plus the ranges
        /// converted to sorted offsets. It is consumed either to create the collection or to reset
        /// it.
        /// </summary>
        class BuildStatementRangesResult
        {
            public DocumentChecksum DocumentChecksum { get; }
            public IList<StatementTextRange> SortedStatementRangesList { get; }

            public BuildStatementRangesResult(
                DocumentChecksum documentChecksum,
                IList<StatementTextRange> sortedStatementRangesList)
            {
                DocumentChecksum = documentChecksum;
                SortedStatementRangesList = sortedStatementRangesList;
            }
        }

        /// <summary>
        /// Runs one build in two steps. First it fetches PDB ranges for the file path on a free
        /// thread. Then it chooses one range set and converts it on the shell task scheduler. The
        /// returned task completes successfully only if both steps succeed.
        /// </summary>
        private Task<BuildStatementRangesResult> BuildDocumentStatementRangesByPdbStatementRangesAsync(
            Lifetime lifetime,
            IDocument document,
            FileSystemPath documentFilePath,
            IWorkspaceContext workspaceContext,
            IPdbStatementRangesProvider pdbStatementRangesProvider)
        {
            var synchronizedContainerLifetime = new SynchronizedLifetime(lifetime, SynchronizedLifetime.TerminationThreadAffinity.HelperThread);

            var getPdbStatementRangesTask = myShellLocks.Tasks.StartNew(
                lifetime,
                Scheduling.FreeThreaded,
                () =>
                {
                    var ranges = synchronizedContainerLifetime.ExecuteIfNotTerminated(
                        () => pdbStatementRangesProvider.GetRanges(documentFilePath.FullPath));

                    // A null result is turned into an OperationCanceledException, so the
                    // converting continuation, which runs only on success, is skipped.
                    if (ranges == null)
                    {
                        throw new OperationCanceledException();
                    }

                    return ranges;
                });
            
            // Fetch faults are logged here. The next continuation is then skipped, which leaves
            // the returned task canceled, so the caller's own fault logging does not report the
            // same exception again.
            getPdbStatementRangesTask.ContinueWith(
                t => myLogger.LogAggregatedException(t.Exception),
                TaskContinuationOptions.OnlyOnFaulted
            );

            var buildStatementRangesResult = getPdbStatementRangesTask.ContinueWith(
                t =>
                {
                    // The provider can return several range sets for the same path; the steps
                    // below pick one in order of preference.
                    var documentStatementRanges = t.Result.AsList();
            
                    // With no ranges at all, the result is the document's current MD5 checksum,
                    // computed under a read lock, together with an empty list.
                    if (documentStatementRanges.IsEmpty())
                    {
                        using (myShellLocks.UsingReadLock())
                        {
                            var checksum = myDocumentChecksumsCache.GetOrCalculateChecksum(
                                document,
                                KnownDocumentChecksumAlgorithmIds.MD5);
                            
                            var documentChecksum = new DocumentChecksum(
                                KnownDocumentChecksumAlgorithmIds.MD5,
                                checksum);

                            return new BuildStatementRangesResult(
                                documentChecksum,
                                EmptyList<StatementTextRange>.InstanceList);
                        }
                    }

                    DocumentLineInfo[] documentLinesInfo = null;

                    // First preference is a range set whose stored checksum matches the document's
                    // current text. FirstOrDefault stops at the first match, so documentLinesInfo
                    // holds the line info from that successful call; failed attempts set it to
                    // null.
                    var readyForUsePdbStatementRangesWithChecksum = documentStatementRanges
                        .Where(ranges => ranges.DocumentChecksum != null);

                    var readyForUsePdbStatementRanges = readyForUsePdbStatementRangesWithChecksum.FirstOrDefault(
                        ranges => TryGetDocumentLinesInfoByChecksum(document, ranges.DocumentChecksum, workspaceContext, out documentLinesInfo));

                    if (readyForUsePdbStatementRanges != null)
                    {
                        return new BuildStatementRangesResult(
                            readyForUsePdbStatementRanges.DocumentChecksum,
                            BuildSortedStatementRangesListRec(readyForUsePdbStatementRanges.StatementRanges, documentLinesInfo));
                    }
            
                    // Second preference is a set without a checksum. It cannot be verified, so it
                    // is mapped onto the current text and paired with a freshly computed MD5
                    // checksum.
                    var assembledPdbStatementRangesWithoutChecksum = documentStatementRanges
                        .FirstOrDefault(ranges => ranges.DocumentChecksum == null);
                    if (assembledPdbStatementRangesWithoutChecksum != null)
                    {
                        myLogger.Verbose("Checksum for document '{0}' is unknown. Statement ranges can be improper", documentFilePath);

                        GetDocumentInfoForUnknowChecksum(
                            document,
                            workspaceContext,
                            out var checksum,
                            out documentLinesInfo);

                        return new BuildStatementRangesResult(checksum,
                            BuildSortedStatementRangesListRec(assembledPdbStatementRangesWithoutChecksum.StatementRanges,
                                documentLinesInfo));
                    }
            
                    // Last resort, reached when every set has a checksum and none matches: the
                    // first set is mapped onto the current lines and keeps its own stored
                    // checksum.
                    using (myShellLocks.UsingReadLock())
                    {
                        var somePdbStatementRanges = documentStatementRanges.First();
                        documentLinesInfo = document.GetDocumentLinesInfo();

                        return new BuildStatementRangesResult(
                            somePdbStatementRanges.DocumentChecksum,
                            BuildSortedStatementRangesListRec(somePdbStatementRanges.StatementRanges, documentLinesInfo));
                    }
            
                }, 
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                myShellLocks.Tasks.Scheduler
            );

            return buildStatementRangesResult;
        }
        
        /// <summary>
        /// Computes the document's checksum with the same algorithm as the stored one and compares
        /// the bytes. Current line offsets are returned only on a match. The read lock makes the
        /// checksum and the line info describe the same text.
        /// </summary>
        protected virtual bool TryGetDocumentLinesInfoByChecksum(
            IDocument document,
            DocumentChecksum checksum,
            IWorkspaceContext workspaceContext,
            out DocumentLineInfo[] linesInfo)
        {
            using (myShellLocks.UsingReadLock())
            {
                if (!ArrayUtil.Equals(checksum.Value, myDocumentChecksumsCache.GetOrCalculateChecksum(document, checksum.AlgorithmId)))
                {
                    linesInfo = null;
                    return false;
                }

                linesInfo = document.GetDocumentLinesInfo();
                return true;
            }
        }

        /// <summary>
        /// Used for a range set without a checksum. It takes the document's MD5 checksum and its
        /// line offsets together under one read lock.
        /// </summary>
        protected virtual void GetDocumentInfoForUnknowChecksum(
            IDocument document,
            IWorkspaceContext workspaceContext,
            out DocumentChecksum checksum,
            out DocumentLineInfo[] linesInfo)
        {
            using (myShellLocks.UsingReadLock())
            {
                var checksumValue = myDocumentChecksumsCache.GetOrCalculateChecksum(document, KnownDocumentChecksumAlgorithmIds.MD5);
                checksum = new DocumentChecksum(KnownDocumentChecksumAlgorithmIds.MD5, checksumValue);
                linesInfo = document.GetDocumentLinesInfo();
            }
        }

        /// <summary>
        /// Converts PDB ranges to document offsets, recursing into nested statements so that each
        /// level becomes its own list; null or empty nested lists become null. Each level is sorted
        /// by start offset, so ranges starting at 40, 10 and 25 come out as 10, 25, 40. The binary
        /// searches in DocumentStatementRangesCollection depend on this order.
        /// </summary>
        private static IList<StatementTextRange> BuildSortedStatementRangesListRec(
            IEnumerable<PdbStatementRange> pdbStatementRanges,
            DocumentLineInfo[] documentLinesInfo)
        {
            var result = new ChunkList<StatementTextRange>(true);
            
            foreach (var pdbStatementRange in pdbStatementRanges)
            {
                var textRange = pdbStatementRange.Range.ConvertToDocumentTextRange(documentLinesInfo);
                var nestedStatements =
                    pdbStatementRange.NestedStatements.IsNullOrEmpty()
                    ? null
                    : BuildSortedStatementRangesListRec(pdbStatementRange.NestedStatements, documentLinesInfo);
                result.Add(new StatementTextRange(textRange, pdbStatementRange.StatementId, true, nestedStatements));
            }

            QuickSorter.QuickSort(result, (left, right) => left.TextRange.StartOffset.CompareTo(right.TextRange.StartOffset));
            
            return result;
        }

        /// <summary>
        /// Factory for the collection; it runs on the shell task scheduler when the first build
        /// completes.
        /// </summary>
        protected virtual DocumentStatementRangesCollection CreateDocumentStatementRangesCollection(
            IDocument document,
            DocumentChecksum documentChecksum,
            IWorkspaceContext workspaceContext,
            IList<StatementTextRange> sortedStatementRangesList)
        {
            return new DocumentStatementRangesCollection(documentChecksum, sortedStatementRangesList);
        }
    }
}
