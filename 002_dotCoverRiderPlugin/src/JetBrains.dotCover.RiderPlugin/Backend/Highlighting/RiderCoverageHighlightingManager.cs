/*
 * Keeps Rider's coverage highlighting in step with each document's coverage markup. For every
 * markup adapter it subscribes to coverage changes and to highlighting setting changes. It queues
 * the resulting updates on one chained task, so they run one after another through the guarded
 * main-thread scheduler. Each update decides which statements' background highlighters and gutter
 * line markers are stale and rebuilds them inside an interruptible read activity. It then sends
 * the added and removed highlighters to the markup model contributor. A per-document
 * DocumentHighlightersInfo records which highlighters belong to which statements, so partial
 * updates remove exactly the stale ones and invalidate shared line markers together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.SimpleCoverage;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.UnitTesting;
using JetBrains.dotCover.RiderPlugin.Backend.Highlighting.Background;
using JetBrains.dotCover.RiderPlugin.Backend.Highlighting.LineMarkers;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.Rider.Model;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.dotCover.RiderPlugin.Backend.Highlighting
{
    [SolutionComponent]
    internal class RiderCoverageHighlightingManager
    {
        /// <summary>
        /// Limit for one OnHighlighterChanged call when both additions and removals are sent;
        /// one-sided sends are split by this limit, and mixed sends at or above it are split by 100
        /// per side.
        /// </summary>
        private const int SendHighlightersLimit = 200;

        /// <summary>
        /// Component-wide lifetime handed to every read activity; the per-adapter lifetime is
        /// checked separately as the interruption condition.
        /// </summary>
        private readonly Lifetime myLifetime;
        private readonly ILogger myLogger;
        private readonly IHighlightingAttributeRegistry myHighlightingAttributeRegistry;
        private readonly ISimpleCoverageMarkerTooltipBuilder mySimpleCoverageMarkerTooltipBuilder;
        private readonly IUnitTestsCoverageMarkerTooltipBuilder myUnitTestsCoverageMarkerTooltipBuilder;
        private readonly IGlobalHighlightingState myGlobalHighlightingState;
        private readonly IShellLocks myShellLocks;

        /// <summary>
        /// Live setting properties: their values are read during each update, and any change to
        /// them triggers a full update of every tracked document.
        /// </summary>
        private readonly IProperty<HighlightingMode> myHighlightingMode;
        private readonly IProperty<bool> myUseShapedMarkers;
        private readonly IProperty<bool> myConsiderTestResults;
        /// <summary>
        /// Highlighters currently shown per document; an entry is created on a document's first
        /// update and dropped when its adapter lifetime ends.
        /// </summary>
        private readonly IDictionary<IDocument, DocumentHighlightersInfo> myDocumentsInfo;
        /// <summary>
        /// Tail of the update chain: each new update is appended as a continuation of this task, so
        /// two updates never run at the same time.
        /// </summary>
        private Task myUpdateHighlightersTask;

        public RiderCoverageHighlightingManager(
            Lifetime lifetime,
            ILogger logger,
            IHighlightingAttributeRegistry highlightingAttributeRegistry,
            ISimpleCoverageMarkerTooltipBuilder simpleCoverageMarkerTooltipBuilder,
            IUnitTestsCoverageMarkerTooltipBuilder unitTestsCoverageMarkerTooltipBuilder,
            IGlobalHighlightingState globalHighlightingState,
            IShellLocks shellLocks,
            ISettingsStore settingsStore,
            IDocumentCoverageMarkupProvider documentCoverageMarkupProvider,
            RiderMarkupHost riderMarkupHost)
        {
            myLifetime = lifetime;
            myLogger = logger;
            myHighlightingAttributeRegistry = highlightingAttributeRegistry;
            mySimpleCoverageMarkerTooltipBuilder = simpleCoverageMarkerTooltipBuilder;
            myUnitTestsCoverageMarkerTooltipBuilder = unitTestsCoverageMarkerTooltipBuilder;
            myGlobalHighlightingState = globalHighlightingState;
            myShellLocks = shellLocks;
            myDocumentsInfo = new Dictionary<IDocument, DocumentHighlightersInfo>();
            // An already completed task, so the first queued update starts right away.
            myUpdateHighlightersTask = Task.FromResult(true);

            // Bound live and application-wide, so the properties below follow setting edits for
            // the component's lifetime.
            var settings = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
            myHighlightingMode = settings.GetValueProperty(lifetime, (HighlightingSettings s) => s.HighlightingMode);
            myUseShapedMarkers = settings.GetValueProperty(lifetime, (HighlightingSettings s) => s.UseShapedMarkers);
            myConsiderTestResults = settings.GetValueProperty(lifetime, (HighlightingSettings s) => s.ConsiderUnitTestResultsInHighlightingColors);

            // The callback runs for each markup adapter, with an adapter lifetime that ends when
            // that adapter goes away; all subscriptions below are tied to it.
            riderMarkupHost.MarkupAdapters.View(lifetime, (adapterLifetime, adapter) =>
            {
                // Every adapter is cast to RiderMarkupModelAdapter to reach the contributor that
                // receives highlighter changes.
                var markupModelContributor = ((RiderMarkupModelAdapter) adapter).Contributor;
                var document = markupModelContributor.DocumentMarkup.Document;
                var documentCoverageMarkup = documentCoverageMarkupProvider.TryGetOrCreateCoverageMarkup(document, adapterLifetime);
                // A document without coverage markup gets no subscriptions and no entry in
                // myDocumentsInfo.
                if (documentCoverageMarkup == null)
                    return;

                // Dropping the cached info lets a later adapter for the same document start from
                // an empty record instead of removing highlighters it never showed.
                adapterLifetime.AddAction(() => myDocumentsInfo.Remove(document));
                // Coverage changes pass only the changed statements and methods, which leads to a
                // partial update.
                documentCoverageMarkup.CoverageChanged.Advise(adapterLifetime, args => OnDocumentCoverageChanged(
                    adapterLifetime, args.ChangedStatements, args.ChangedMethods, markupModelContributor, documentCoverageMarkup));

                // Passing null for both sets requests a full update: every recorded highlighter is
                // removed and all statements are rebuilt.
                void FullUpdate() => OnDocumentCoverageChanged(adapterLifetime, null, null, markupModelContributor, documentCoverageMarkup);
                // Mode, enablement, marker shape and test-result colouring all change what or how
                // things are drawn, so each of them forces a full update.
                myHighlightingMode.Change.Advise_NoAcknowledgement(adapterLifetime, FullUpdate);
                myGlobalHighlightingState.HighlightingEnabled.Change.Advise_NoAcknowledgement(adapterLifetime, FullUpdate);
                myUseShapedMarkers.Change.Advise_NoAcknowledgement(adapterLifetime, FullUpdate);
                myConsiderTestResults.Change.Advise_NoAcknowledgement(adapterLifetime, FullUpdate);
                // Initial population for a newly seen document.
                FullUpdate();
            });
        }

        /// <summary>
        /// Appends an update to the chain instead of running it now, so it sees the bookkeeping
        /// left by the previous update.
        /// </summary>
        private void OnDocumentCoverageChanged(
            Lifetime lifetime,
            [CanBeNull] IReadOnlyCollection<StatementId> outdatedStatements,
            [CanBeNull] IReadOnlyCollection<CoverageNodeId> outdatedMethods,
            RiderMarkupModelContributor markupModelContributor,
            IDocumentCoverageMarkup documentCoverageMarkup)
        {
            // TaskContinuationOptions.None runs the continuation even if the previous update
            // faulted or was cancelled. Unwrap makes the chain tail wait for the read activity's
            // own task rather than just for UpdateHighlightersAsync to return.
            myUpdateHighlightersTask = myUpdateHighlightersTask.ContinueWith(t =>
                    UpdateHighlightersAsync(lifetime, outdatedStatements, outdatedMethods, markupModelContributor,
                        documentCoverageMarkup),
                CancellationToken.None,
                TaskContinuationOptions.None,
                myShellLocks.Tasks.GuardedMainThreadScheduler)
                .Unwrap();
        }

        /// <summary>
        /// Computes the stale sets, recomputes highlighters in a read activity, and applies them on
        /// completion. The returned task completes after the changes are applied, or is cancelled
        /// when the activity is interrupted.
        /// </summary>
        private Task UpdateHighlightersAsync(
            Lifetime lifetime,
            [CanBeNull] IReadOnlyCollection<StatementId> outdatedStatements,
            [CanBeNull] IReadOnlyCollection<CoverageNodeId> outdatedMethods,
            RiderMarkupModelContributor markupModelContributor,
            IDocumentCoverageMarkup documentCoverageMarkup)
        {
            var document = markupModelContributor.DocumentMarkup.Document;
            var validDocumentInfo = myDocumentsInfo.GetOrCreateValue(document, () => new DocumentHighlightersInfo());
            var statementsToRemoveLineMarkers = new JetHashSet<StatementId>();
            var statementsToRemoveBackgrounds = new JetHashSet<StatementId>();
            // Full update: every statement that currently has a background or a line marker is
            // stale.
            if (outdatedStatements == null && outdatedMethods == null)
            {
                // full update
                statementsToRemoveBackgrounds.AddRange(validDocumentInfo.StatementBackgrounds.Keys);
                statementsToRemoveLineMarkers.AddRange(validDocumentInfo.StatementLineMarkers.Keys);
            }
            else
            {
                if (outdatedStatements != null)
                {
                    statementsToRemoveBackgrounds.AddRange(outdatedStatements);
                    // A line marker can be shared by several statements, so when one changes,
                    // every statement reachable through shared markers is rebuilt too. For
                    // example, if A shares marker M with B and B shares M2 with C, a change to A
                    // makes A, B and C stale.
                    var outdatedStatementsWithCommonLineMarkers =
                        outdatedStatements.SelectMany(validDocumentInfo.GetStatementsWithCommonLineMarkers);
                    statementsToRemoveLineMarkers.AddRange(outdatedStatementsWithCommonLineMarkers);
                }

                if (outdatedMethods != null)
                {
                    // A changed method makes stale every recorded statement whose MethodNodeId is
                    // in the set.
                    var outdatedMethodsSet = outdatedMethods.ToJetHashSet();
                    statementsToRemoveBackgrounds.AddRange(validDocumentInfo.StatementBackgrounds.Keys
                        .Where(id => outdatedMethodsSet.Contains(id.MethodNodeId)));

                    foreach (var id in validDocumentInfo.StatementLineMarkers.Keys
                        .Where(id => outdatedMethodsSet.Contains(id.MethodNodeId)))
                    {
                        // Only statements that already have line markers are expanded here;
                        // statements of the method without markers are picked up later because
                        // they have no recorded marker.
                        var statementsWithCommonLineMarkers = validDocumentInfo.GetStatementsWithCommonLineMarkers(id);
                        statementsToRemoveLineMarkers.AddRange(statementsWithCommonLineMarkers);
                    }
                }
            }

            // Backgrounds are keyed by statement (one per non-blank line part), and line markers
            // are keyed by marker, with the statements the marker covers.
            var backgroundsToAdd = new OneToListMap<StatementId, IHighlighter>();
            var lineMarkersToAdd = new OneToListMap<IHighlighter, StatementId>();
            // Filled in FuncStart and read in FuncRun.
            IEnumerable<Pair<TextRange, StatementCoverageInfo>> newDocumentCoverageInfo = null;

            // Bridges the callback-style read activity to a Task for the update chain;
            // Missing.Value only serves as a result placeholder.
            var readActivityTaskCompletionSource = new TaskCompletionSource<Missing>();
            // The activity is interrupted once this document's adapter lifetime ends;
            // CheckAndThrow calls in FuncRun give it points at which to stop.
            new InterruptableReadActivityThe(myLifetime, myShellLocks, () => lifetime.IsTerminated)
            {
                // Coverage for the whole document is taken once; the stale sets decide which
                // statements actually get new highlighters.
                FuncStart = () => { newDocumentCoverageInfo = documentCoverageMarkup.GetCoverageOver(document.DocumentRange); },
                FuncRun = () =>
                {
                    // With highlighting disabled nothing is added, but FuncCompleted still removes
                    // the stale highlighters; after a full update the document is left bare.
                    if (!myGlobalHighlightingState.HighlightingEnabled.Value)
                    {
                        return;
                    }

                    var mode = myHighlightingMode.Value;
                    // Empty lines are left out of the list, so statement ranges are mapped only
                    // onto lines that have text.
                    var linesInfo = RiderCoverageHighlightingManager.GetLinesInfo(document);

                    // Cache of whitespace-trimmed line ranges, shared by all statements in this
                    // run.
                    var valuableLineRanges = new Dictionary<Int32<DocLine>, TextRange>();
                    // For each line, the statements that need a new line marker and touch that
                    // line.
                    var perLineStatements = new OneToSetMap<Int32<DocLine>, StatementId>();
                    var statementsCoverageInfo = new Dictionary<StatementId, StatementCoverageInfo>();
                    foreach (var pair in newDocumentCoverageInfo)
                    {
                        InterruptableActivityCookie.CheckAndThrow();

                        var rangeWithinCoverage = pair.First;
                        var coverageInfo = pair.Second;
                        var statementId = coverageInfo.StatementInfo.StatementId;

                        // A background is rebuilt only when the mode shows backgrounds and the
                        // statement either has none recorded or is stale; up-to-date statements
                        // are skipped.
                        var needChangeBackgrounds = mode != HighlightingMode.OnlyMarkers &&
                                                    (!validDocumentInfo.StatementBackgrounds.ContainsKey(statementId)
                                                     || statementsToRemoveBackgrounds.Contains(statementId));
                        var needChangeLineMarkers =
                        mode != HighlightingMode.OnlyFullLine &&
                        (!validDocumentInfo.StatementLineMarkers.ContainsKey(statementId)
                         || statementsToRemoveLineMarkers.Contains(statementId));

                        if (needChangeBackgrounds || needChangeLineMarkers)
                        {
                            statementsCoverageInfo[statementId] = coverageInfo;

                            // Index of the first non-empty line that FindLine does not place
                            // before the start offset, or Count when every line ends at or before
                            // it.
                            var firstLineRangeIndex = FindLine(linesInfo, rangeWithinCoverage.StartOffset)
                                .NearestIndexNotBelowTargetOrCount;

                            // A statement starting after the last non-empty line gets no
                            // highlighters.
                            if (firstLineRangeIndex != linesInfo.Count)
                            {
                                // Index of the last line that FindLine does not place after the
                                // end offset, or -1 if none.
                                var lastLineRangeIndex = FindLine(linesInfo, rangeWithinCoverage.EndOffset)
                                    .NearestIndexNotAboveTargetOrMinus1;

                                // A range that covers only a line break lands between two lines.
                                // For example, with lines [0,10) and [11,20), the range [10,11)
                                // gives a first index of 1 and a last index of 0, so it is
                                // skipped.
                                if (lastLineRangeIndex >= firstLineRangeIndex)
                                {
                                    if (needChangeLineMarkers)
                                    {
                                        // The loop walks line numbers rather than entries of
                                        // linesInfo, so empty lines inside a multi-line statement
                                        // also join the marker.
                                        for (var lineNumber = linesInfo[firstLineRangeIndex].Number;
                                             lineNumber <= linesInfo[lastLineRangeIndex].Number;
                                             lineNumber++)
                                        {
                                            perLineStatements.Add(lineNumber, statementId);
                                        }
                                    }

                                    if (needChangeBackgrounds)
                                    {
                                        // The range is cut into one part per line, clipped to each
                                        // line's non-whitespace text.
                                        var valuableRangeParts = GetValuableTextRangeParts(rangeWithinCoverage,
                                            linesInfo, firstLineRangeIndex, lastLineRangeIndex,
                                            valuableLineRanges, document);
                                        // A statement whose range covers only whitespace gets no
                                        // background, but it may still get a line marker.
                                        if (!valuableRangeParts.IsEmpty())
                                        {
                                            var backgroundHighlighterAttributeId =
                                                GetBackgroundHighlighterAttributeId(coverageInfo.CoverageDetails);
                                            // A higher ZIndex puts the background on a higher
                                            // layer.
                                            var backgroundHighlighterLayer =
                                                GetBackgroundHighlighterLayer(coverageInfo.StatementInfo.ZIndex);
                                            var highlighters = valuableRangeParts.Select(rangePart => CreateBackgroundHighlighter(
                                                    rangePart, document, backgroundHighlighterAttributeId, backgroundHighlighterLayer));
                                            
                                            backgroundsToAdd.AddValueRange(statementId, highlighters);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // No statement needs a new marker, so lineMarkersToAdd stays empty.
                    if (perLineStatements.Count == 0)
                    {
                        return;
                    }

                    var sortedLineNumbersWithCoverage = perLineStatements.Keys.OrderBy().ToList();
                    var markerStartLineOffset =
                        document.GetLineStartOffset(sortedLineNumbersWithCoverage.First());

                    // Closes the current run at lastLineNumber. The look comes from the statements
                    // with the highest ZIndex on that line. All statements on the line are
                    // recorded as covered by the marker, and within a run those are the run's
                    // statements.
                    void MarkHighlighterEnd(Int32<DocLine> lastLineNumber)
                    {
                        var highlighterEnd = document.GetLineEndOffsetNoLineBreak(lastLineNumber);
                        var orderedCoverageInfo = perLineStatements[lastLineNumber]
                            .Select(statementId => statementsCoverageInfo[statementId])
                            .OrderByDescending(info => info.StatementInfo.ZIndex).ToList();
                        // The list is never empty, because every key of perLineStatements has at
                        // least one statement.
                        var maxZIndex = orderedCoverageInfo.First().StatementInfo.ZIndex;
                        var itemsWithMaxZIndex = orderedCoverageInfo
                            .TakeWhile(info => info.StatementInfo.ZIndex == maxZIndex).ToList();
                        var lineMarkerHighlighter =
                            CreateLineMarkerHighlighter(
                                new TextRange(markerStartLineOffset, highlighterEnd), document,
                                itemsWithMaxZIndex);
                        lineMarkersToAdd.AddValueRange(lineMarkerHighlighter,
                            perLineStatements[lastLineNumber]);
                    }

                    // Starts at 1 because each step compares a line with the previous one; the
                    // first run begins at the offset set above.
                    for (var i = 1; i < sortedLineNumbersWithCoverage.Count; i++)
                    {
                        InterruptableActivityCookie.CheckAndThrow();

                        var lineNumber = sortedLineNumbersWithCoverage[i];
                        var prevLineNumber = sortedLineNumbersWithCoverage[i - 1];
                        // Minus1 checks adjacency: a gap such as 5 then 7 ends the run even when
                        // the sets match.
                        if (prevLineNumber == lineNumber.Minus1() &&
                            perLineStatements[prevLineNumber].IsEquivalentTo(perLineStatements[lineNumber]))
                        {
                            continue;
                        }

                        // different sets of statements on lines
                        MarkHighlighterEnd(prevLineNumber);
                        // The next run starts at the current line.
                        markerStartLineOffset = document.GetLineStartOffset(lineNumber);
                    }

                    // The last run is closed after the loop.
                    MarkHighlighterEnd(sortedLineNumbersWithCoverage.Last());
                },
                FuncCompleted = () =>
                {
                    // Exceptions here are logged rather than thrown, so the completion source
                    // below is still set and the chain keeps going.
                    myLogger.Catch(() =>
                    {
                        // Shared line markers appear under several stale statements; collecting
                        // into a set sends each removal once.
                        var regionsToRemove = statementsToRemoveBackgrounds
                            .SelectMany(id => validDocumentInfo.StatementBackgrounds[id])
                            .Concat(statementsToRemoveLineMarkers
                                .SelectMany(id => validDocumentInfo.StatementLineMarkers[id])).ToJetHashSet();


                        var allRegions = backgroundsToAdd.Values.Concat(lineMarkersToAdd.Keys).ToList();
                        // Removals and additions go out before the bookkeeping changes, and the
                        // removal set is built from the old records.
                        SendHighlighters(markupModelContributor, allRegions, regionsToRemove);

                        // ReSharper disable once AccessToModifiedClosure
                        validDocumentInfo.RemoveBackgrounds(statementsToRemoveBackgrounds);
                        validDocumentInfo.AddBackgrounds(backgroundsToAdd);
                        // ReSharper disable once AccessToModifiedClosure
                        validDocumentInfo.RemoveLineMarkers(statementsToRemoveLineMarkers);
                        validDocumentInfo.AddLineMarkers(lineMarkersToAdd);
                    });

                    readActivityTaskCompletionSource.TrySetResult(Missing.Value);
                },
                FuncCancelled = () =>
                {
                    // An interrupted update for a document that is still open is queued again with
                    // the same sets and goes to the end of the chain.
                    if (!lifetime.IsTerminated)
                    {
                        // Repeat attempt if lifetime is not terminated
                        OnDocumentCoverageChanged(lifetime, outdatedStatements, outdatedMethods, markupModelContributor,
                            documentCoverageMarkup);
                    }

                    // A cancelled task does not stop the chain, because the next continuation runs
                    // whatever the outcome.
                    readActivityTaskCompletionSource.TrySetCanceled();
                }}.DoStart();
            return readActivityTaskCompletionSource.Task;
        }

        /// <summary>
        /// Lists each line with at least one character besides its line break, with the break
        /// excluded from its range; whitespace-only lines are included.
        /// </summary>
        private static List<LineInfo> GetLinesInfo(IDocument document)
        {
            var linesInfo = new List<LineInfo>();
            for (var lineNumber = Int32<DocLine>.O; lineNumber < document.GetLineCount(); lineNumber++)
            {
                var lineStart = document.GetLineStartOffset(lineNumber);
                var lineEnd = document.GetLineEndOffsetNoLineBreak(lineNumber);
                if (lineStart != lineEnd)
                {
                    linesInfo.Add(new LineInfo(lineNumber, new TextRange(lineStart, lineEnd)));
                }
            }

            return linesInfo;
        }

        /// <summary>
        /// Comparator for the binary search: a line is below the offset if it ends at or before it,
        /// matches if the offset lies strictly inside it, and is above otherwise.
        /// </summary>
        private static BinarySearchResult<LineInfo> FindLine(IList<LineInfo> linesInfo, int offset)
        {
            return BinarySearchUtil.BinarySearchEx(linesInfo, lineInfo =>
            {
                if (lineInfo.Range.EndOffset <= offset)
                {
                    return -1;
                }

                if (lineInfo.Range.StartOffset < offset)
                {
                    return 0;
                }

                return 1;
            });
        }

        /// <summary>
        /// Trims leading and trailing whitespace. For a line "  foo " at offset 100, leftTrim is 2
        /// and rightTrim is 1, which gives [102,105).
        /// </summary>
        private static TextRange GetValuableLineRange(LineInfo lineInfo, IDocument document)
        {
            var lineText = document.GetLineText(lineInfo.Number);
            var leftTrim = 0;
            var rightTrim = 0;
            while (leftTrim < lineText.Length && char.IsWhiteSpace(lineText, leftTrim))
            {
                ++leftTrim;
            }

            // For a whitespace-only line, leftTrim already equals the length; skipping the right
            // trim leaves an empty range at the line end instead of an inverted one.
            if (leftTrim < lineText.Length)
            {
                while (rightTrim < lineText.Length && char.IsWhiteSpace(lineText, lineText.Length - rightTrim - 1))
                {
                    ++rightTrim;
                }
            }

            return new TextRange(lineInfo.Range.StartOffset + leftTrim,
                lineInfo.Range.EndOffset - rightTrim);
        }

        /// <summary>
        /// Splits a statement range into one part per line, limited to non-whitespace text. For a
        /// range [104,130) over lines trimmed to [102,110) and [120,140), the parts are [104,110)
        /// and [120,130).
        /// </summary>
        private static IReadOnlyCollection<TextRange> GetValuableTextRangeParts(
            TextRange textRange,
            IReadOnlyList<LineInfo> linesInfo,
            int firstLineRangeIndex, int lastLineRangeIndex,
            IDictionary<Int32<DocLine>, TextRange> valuableLineRanges,
            IDocument document)
        {
            var result = new List<TextRange>();
            for (var i = firstLineRangeIndex; i <= lastLineRangeIndex; i++)
            {
                // Trimmed ranges are cached per line number, because several statements often
                // share a line.
                var valuableLineRange = valuableLineRanges.GetOrCreateValue(linesInfo[i].Number,
                    _ => GetValuableLineRange(linesInfo[i], document));
                if (valuableLineRange.IsEmpty)
                {
                    continue;
                }

                // Middle lines are covered entirely, so their whole trimmed range is used.
                if (i > firstLineRangeIndex && i < lastLineRangeIndex)
                {
                    result.Add(valuableLineRange);
                }
                else
                {
                    var startOffset = i == firstLineRangeIndex
                        ? Math.Max(textRange.StartOffset, valuableLineRange.StartOffset)
                        : valuableLineRange.StartOffset;
                    var endOffset = i == lastLineRangeIndex
                        ? Math.Min(textRange.EndOffset, valuableLineRange.EndOffset)
                        : valuableLineRange.EndOffset;
                    // Clipping can leave nothing, for example when the statement starts after the
                    // first line's last non-whitespace character.
                    if (startOffset < endOffset)
                    {
                        result.Add(new TextRange(startOffset, endOffset));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A fixed base plus the ZIndex keeps nested statements above outer ones; ZIndex 2 gives
        /// layer 1012.
        /// </summary>
        private static int GetBackgroundHighlighterLayer(int statementZIndex)
        {
            return 1010 + statementZIndex;
        }

        /// <summary>
        /// When test results are considered and the details come from unit tests: no tests means
        /// uncovered, any failed test means failed, and otherwise the statement is covered by
        /// successful tests. In every other case only IsCovered decides.
        /// </summary>
        private string GetBackgroundHighlighterAttributeId(IStatementCoverageDetails coverageDetails)
        {
            if (myConsiderTestResults.Value && coverageDetails is IUnitTestsCoverageDetails unitTestsCoverageDetails)
            {
                return unitTestsCoverageDetails.TotalTestsCount == 0
                    ? "dotCover Code Highlighter (Uncovered)"
                    : unitTestsCoverageDetails.FailedTestsCount > 0
                        ? "dotCover Code Highlighter (Covered by Failed Tests)"
                        : "dotCover Code Highlighter (Covered by Successful Tests)";
            }

            return coverageDetails.IsCovered
                ? "dotCover Code Highlighter (Covered)"
                : "dotCover Code Highlighter (Uncovered)";
        }

        private IHighlighter CreateBackgroundHighlighter(
            TextRange range,
            IDocument document,
            string highlighterAttributeId,
            int layer)
        {
            return new RiderCoverageBackgroundHighlighter(range, document, highlighterAttributeId, layer,
                myHighlightingAttributeRegistry);
        }

        /// <summary>
        /// Builds one gutter marker for the statements passed in. Its attribute, faded state,
        /// tooltip and shape summarise all of them.
        /// </summary>
        private IHighlighter CreateLineMarkerHighlighter(
            TextRange range,
            IDocument document,
            IReadOnlyCollection<StatementCoverageInfo> statementsCoverageInfo)
        {
            // Only statements with unit-test details take part in the test-based branch.
            var unitTestsCoverageDetails =
                statementsCoverageInfo.SelectNotNull(info => info.TryCastCoverageDetails<IUnitTestsCoverageDetails>())
                    .ToList();

            string highlighterAttributeId;
            RichTextBlock tooltip;
            bool faded;
            RdDotCoverLineMarkerShape shape;
            if (unitTestsCoverageDetails.Any())
            {
                var allStatementsSafe =
                    unitTestsCoverageDetails.All(info => info.StatementInfo.RangeStatus == StatementRangeStatus.Normal);
                var anyStatementOutdated = unitTestsCoverageDetails.Any(statement => statement.CoverageDetails.Outdated);
                // The minimum test count marks the whole marker uncovered if any statement is hit
                // by no test; the maximum counts flag failures or outdated tests on any statement.
                var coveredTestsCount = unitTestsCoverageDetails.Min(statement => statement.CoverageDetails.TotalTestsCount);
                var notPassedTestsCount =
                    unitTestsCoverageDetails.Max(statement => statement.CoverageDetails.FailedTestsCount);
                var outdatedTestsCount =
                    unitTestsCoverageDetails.Max(statement => statement.CoverageDetails.OutdatedTestsCount);

                highlighterAttributeId = coveredTestsCount == 0
                    ? "dotCover Code Marker (Uncovered)"
                    : myConsiderTestResults.Value
                        ? notPassedTestsCount > 0
                            ? "dotCover Code Marker (Covered by Failed Tests)"
                            : "dotCover Code Marker (Covered by Successful Tests)"
                        : "dotCover Code Marker (Covered)";

                // The marker fades when a statement range is not Normal, when coverage is
                // outdated, or, with test results considered, when any test is outdated.
                faded = !allStatementsSafe || anyStatementOutdated ||
                        myConsiderTestResults.Value && outdatedTestsCount > 0;

                tooltip = myUnitTestsCoverageMarkerTooltipBuilder.BuildTooltip(unitTestsCoverageDetails);
            }
            else
            {
                var allStatementsSafe =
                    statementsCoverageInfo.All(info => info.StatementInfo.RangeStatus == StatementRangeStatus.Normal);
                var coveredStatementsCount = statementsCoverageInfo.Count(info => info.CoverageDetails.IsCovered);
                var uncoveredStatementsCount = statementsCoverageInfo.Count - coveredStatementsCount;

                // Without test details, one uncovered statement is enough to show the marker as
                // uncovered.
                highlighterAttributeId = uncoveredStatementsCount > 0
                    ? "dotCover Code Marker (Uncovered)"
                    : "dotCover Code Marker (Covered)";
                faded = !allStatementsSafe;
                tooltip = mySimpleCoverageMarkerTooltipBuilder.BuildTooltip(coveredStatementsCount,
                    uncoveredStatementsCount, allStatementsSafe);
            }

            // Shaped markers use a triangle for uncovered, a square for failed tests and a
            // rectangle otherwise; unshaped markers are always rectangles.
            if (myUseShapedMarkers.Value)
            {
                if (highlighterAttributeId == "dotCover Code Marker (Uncovered)")
                {
                    shape = RdDotCoverLineMarkerShape.TRIANGLE;
                }
                else
                {
                    shape = highlighterAttributeId == "dotCover Code Marker (Covered by Failed Tests)"
                        ? RdDotCoverLineMarkerShape.SQUARE
                        : RdDotCoverLineMarkerShape.RECTANGLE;
                }
            }
            else
            {
                shape = RdDotCoverLineMarkerShape.RECTANGLE;
            }

            return new RiderCoverageLineMarkerHighlighter(range, document, highlighterAttributeId,
                myHighlightingAttributeRegistry, statementsCoverageInfo.Select(info => info.CoverageDetails).ToList(),
                shape, faded, tooltip);
        }

        /// <summary>
        /// Delivers additions and removals in bounded calls. For example, if the added side splits
        /// into three chunks of 100 and the removed side into one, three calls go out, and the last
        /// two carry no removals.
        /// </summary>
        private static void SendHighlighters(
            RiderMarkupModelContributor markupModelContributor,
            IReadOnlyCollection<IHighlighter> added,
            IReadOnlyCollection<IHighlighter> removed)
        {
            if (removed == null)
            {
                var highlighterChunks = RiderMarkupUtils.SplitByLimit(added, SendHighlightersLimit);
                foreach (var highlighterChunk in highlighterChunks)
                {
                    markupModelContributor.OnHighlighterChanged(highlighterChunk, null, null);
                }
            }
            else if (added == null)
            {
                var highlighterChunks = RiderMarkupUtils.SplitByLimit(removed, SendHighlightersLimit);
                foreach (var highlighterChunk in highlighterChunks)
                {
                    markupModelContributor.OnHighlighterChanged(null, highlighterChunk, null);
                }
            }
            else if (removed.Count + added.Count < SendHighlightersLimit)
            {
                markupModelContributor.OnHighlighterChanged(added.AsCollection(), removed.AsCollection(), null);
            }
            else
            {
                var addedChunks = RiderMarkupUtils.SplitByLimit(added, 100);
                var removedChunks = RiderMarkupUtils.SplitByLimit(removed, 100);

                for (var i = 0; i < Math.Max(addedChunks.Count, removedChunks.Count); i++)
                {
                    var addedChunk = i < addedChunks.Count ? addedChunks[i] : null;
                    var removedChunk = i < removedChunks.Count ? removedChunks[i] : null;
                    markupModelContributor.OnHighlighterChanged(addedChunk, removedChunk, null);
                }
            }
        }

        /// <summary>
        /// A non-empty line's number and its range without the line break.
        /// </summary>
        private readonly struct LineInfo
        {
            public Int32<DocLine> Number { get; }
            public TextRange Range { get; }

            public LineInfo(Int32<DocLine> number, TextRange range)
            {
                Number = number;
                Range = range;
            }
        }

        /// <summary>
        /// Two-way record of the highlighters shown for one document, used to find stale
        /// highlighters and the statements that share line markers.
        /// </summary>
        private class DocumentHighlightersInfo
        {
            /// <summary>
            /// Reverse of StatementLineMarkers: marker to the statements it covers. Used to follow
            /// shared markers.
            /// </summary>
            private readonly
                OneToSetMap<IHighlighter, StatementId> myLineMarkerToInvolvedStatements =
                    new OneToSetMap<IHighlighter, StatementId>();

            /// <summary>
            /// A statement can have several backgrounds, one per non-blank line it spans.
            /// </summary>
            public OneToSetMap<StatementId, IHighlighter>
                StatementBackgrounds { get; } = new OneToSetMap<StatementId, IHighlighter>();

            /// <summary>
            /// A statement can have several markers when its lines fall into different runs.
            /// </summary>
            public OneToSetMap<StatementId, IHighlighter>
                StatementLineMarkers { get; } = new OneToSetMap<StatementId, IHighlighter>();

            public void AddBackgrounds(OneToListMap<StatementId, IHighlighter> backgrounds)
            {
                foreach (var statementId in backgrounds.Keys)
                {
                    StatementBackgrounds.AddRange(statementId, backgrounds[statementId]);
                }
            }

            /// <summary>
            /// Both directions are filled, so GetStatementsWithCommonLineMarkers can later walk
            /// from any covered statement to the others.
            /// </summary>
            public void AddLineMarkers(OneToListMap<IHighlighter, StatementId> lineMarkers)
            {
                foreach (var pair in lineMarkers)
                {
                    var highlighter = pair.Key;
                    var statements = pair.Value;
                    myLineMarkerToInvolvedStatements.AddRange(highlighter, statements);
                    foreach (var statementId in statements)
                    {
                        StatementLineMarkers.Add(statementId, highlighter);
                    }
                }
            }

            public void RemoveBackgrounds(IEnumerable<StatementId> statementIds)
            {
                // ReSharper disable once PossibleMultipleEnumeration
                foreach (var statementId in statementIds)
                {
                    // ReSharper disable once PossibleMultipleEnumeration
                    StatementBackgrounds.RemoveKey(statementId);
                }
            }

            /// <summary>
            /// Each statement is also detached from its markers in the reverse map, so later walks
            /// no longer reach it through those markers.
            /// </summary>
            public void RemoveLineMarkers(IEnumerable<StatementId> statementIds)
            {
                // ReSharper disable once PossibleMultipleEnumeration
                foreach (var statementId in statementIds)
                {
                    var markers = StatementLineMarkers[statementId];
                    // ReSharper disable once PossibleMultipleEnumeration
                    StatementLineMarkers.RemoveKey(statementId);
                    foreach (var highlighter in markers)
                    {
                        myLineMarkerToInvolvedStatements.Remove(highlighter, statementId);
                    }
                }
            }

            /// <summary>
            /// Returns the statement plus every statement reachable by alternating marker and
            /// statement links, including the statement itself even if it has no markers.
            /// </summary>
            public IEnumerable<StatementId> GetStatementsWithCommonLineMarkers(StatementId statementId)
            {
                var result = new JetHashSet<StatementId>() { statementId };
                CollectStatementsWithCommonLineMarkersRec(statementId, result);
                return result;
            }

            private void CollectStatementsWithCommonLineMarkersRec(StatementId statementId, ISet<StatementId> result)
            {
                foreach (var highlighter in StatementLineMarkers[statementId])
                {
                    foreach (var statement in myLineMarkerToInvolvedStatements[highlighter])
                    {
                        // Add returns false for a statement already visited, which stops the
                        // recursion on cycles between shared markers.
                        if (result.Add(statement))
                        {
                            CollectStatementsWithCommonLineMarkersRec(statement, result);
                        }
                    }
                }
            }

            /// <summary>
            /// Empties all three maps together, so the two directions stay consistent.
            /// </summary>
            public void Clear()
            {
                StatementBackgrounds.Clear();
                StatementLineMarkers.Clear();
                myLineMarkerToInvolvedStatements.Clear();
            }
        }
    }
}
