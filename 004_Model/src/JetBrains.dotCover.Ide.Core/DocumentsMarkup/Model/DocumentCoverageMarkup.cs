/*
 * Keeps one document's statement text ranges and per-statement coverage details, both built from
 * the active workspace's coverage snapshot container, and merges them into coverage info for a
 * queried text range. The constructor follows the active workspace and its snapshot container.
 * Each new container starts two asynchronous builds whose results are installed on the guarded
 * main thread, and structure or details signals from the container restart one or both builds. Two
 * readiness flags gate CoverageChanged so that it fires only once both halves are present.
 * GetCoverageOver and the rebuild handlers assert that the shell reentrancy guard is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using static JetBrains.DataFlow.StandardPreconditions;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.DocumentModel;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Logging;
using JetBrains.Util.Threading.Tasks;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  internal class DocumentCoverageMarkup : IDocumentCoverageMarkup
  {
    [NotNull] private readonly ILogger myLogger;

    [NotNull] private readonly LifetimeDefinition myLifetimeDefinition;

    [NotNull] private readonly IDocument myDocument;
    [NotNull] private readonly FileSystemPath myDocumentFilePath;

    [NotNull] private readonly IDocumentStatementRangesBuilder myStatementRangesBuilder;
    [NotNull] private readonly IDocumentStatementsCoverageInfoBuilder myStatementsCoverageInfoBuilder;
    [NotNull] private readonly IDocumentChecksumsCache myChecksumsCache;
    [NotNull] private readonly IShellLocks myShellLocks;
    /// <summary>
    /// CoverageChanged is made read-only with this token, so only code holding it can fire the
    /// signal.
    /// </summary>
    [NotNull] private readonly ReadonlyToken myReadonlyToken;

    /// <summary>
    /// The Update methods set these to true, even when they install null. They are reset to false
    /// when a new snapshot container arrives.
    /// </summary>
    private bool myDocumentStatementRangesReady;
    private bool myStatementsCoverageInfoReady;

    [CanBeNull] private IDocumentStatementRangesCollection myStatementRangesCollection;
    [CanBeNull] private IStatementsCoverageDetailsCollection myStatementsCoverageDetailsCollection;

    public DocumentCoverageMarkup(
      [NotNull] IDocument document,
      [NotNull] FileSystemPath documentFilePath,
      [NotNull] IActiveWorkspaceTracker activeWorkspaceTracker,
      [NotNull] IDocumentStatementRangesBuilder statementRangesBuilder,
      [NotNull] IDocumentStatementsCoverageInfoBuilder statementsCoverageInfoBuilder,
      [NotNull] IDocumentChecksumsCache checksumsCache,
      [NotNull] IShellLocks shellLocks)
    {
      myLogger = Logger.GetLogger(GetType());

      // Ends in Dispose. It scopes the CoverageChanged signal and every workspace and container
      // subscription made below.
      myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Definition);

      myDocument = document;
      myDocumentFilePath = documentFilePath;
      myStatementRangesBuilder = statementRangesBuilder;
      myStatementsCoverageInfoBuilder = statementsCoverageInfoBuilder;
      myChecksumsCache = checksumsCache;
      myShellLocks = shellLocks;

      myReadonlyToken = new ReadonlyToken("DocumentCoverageMarkup.ReadonlyToken");
      CoverageChanged = new Signal<CoverageChangedEventArgs>(myLifetimeDefinition.Lifetime, "DocumentCoverageMarkup.CoverageChanged")
        .EnsureReadonly(myLifetimeDefinition.Lifetime, myReadonlyToken);

      activeWorkspaceTracker.ActiveWorkspace
        .ForEachValue(myLifetimeDefinition.Lifetime, (workspaceActivityLifetime, workspace) =>
        {
          // Having no active workspace is handled like having no container: both collections are
          // cleared and an empty change is fired.
          if (workspace == null)
          {
            OnCoverageSnapshotContainerChanged(workspaceActivityLifetime, null);
            return;
          }

          workspace.SnapshotContainer
            .ForEachValue(workspaceActivityLifetime, OnCoverageSnapshotContainerChanged);
        });
    }

    private void OnCoverageSnapshotContainerChanged(Lifetime lifetime, [CanBeNull] ILightContainer coverageSnapshotContainer)
    {
      // The update runs through the shell locks and is bound to the container's lifetime, which
      // also bounds every build and subscription it starts.
      myShellLocks.ExecuteOrQueue(lifetime, "DocumentCoverageMarkup.CoverageSnapshotContainerChanged", () =>
      {
        if (coverageSnapshotContainer == null)
        {
          UpdateStatementRangesCollection(null);
          UpdateCoverageDetailsCollection(null);

          CoverageChanged.Fire(CoverageChangedEventArgs.Empty, myReadonlyToken);

          return;
        }

        // Resetting both flags before the builds start means a build that finishes early cannot
        // fire CoverageChanged while the other half still belongs to the previous container.
        myDocumentStatementRangesReady = false;
        myStatementsCoverageInfoReady = false;

        var treeSignalsProvider = coverageSnapshotContainer.GetComponent<ICoverageTreeSignalsProvider>();
        var signalReceiver = coverageSnapshotContainer.GetComponent<IWorkspaceSignalReceiver>();

        // Each build gets its own lifetime definition, so a details change can cancel and restart
        // the coverage-info build while the statement ranges are kept.
        var statementRangesLifetimeDef = Lifetimes.Define(lifetime);
        BuildStatementRangesAsync(statementRangesLifetimeDef.Lifetime, coverageSnapshotContainer);

        var coverageInfoLifetimeDef = Lifetimes.Define(lifetime);
        BuildCoverageInfoAsync(coverageInfoLifetimeDef.Lifetime, coverageSnapshotContainer);

        // A structure change invalidates both halves. Terminating the old lifetimes makes any
        // result still in flight be disposed when it arrives, instead of being installed.
        treeSignalsProvider.GetStructureChangedSignalId().Advise(lifetime, signalReceiver, () =>
        {
          myShellLocks.ReentrancyGuard.AssertGuarded();
          
          statementRangesLifetimeDef.Terminate();
          coverageInfoLifetimeDef.Terminate();

          statementRangesLifetimeDef = Lifetimes.Define(lifetime);
          coverageInfoLifetimeDef = Lifetimes.Define(lifetime);

          BuildStatementRangesAsync(statementRangesLifetimeDef.Lifetime, coverageSnapshotContainer);
          BuildCoverageInfoAsync(coverageInfoLifetimeDef.Lifetime, coverageSnapshotContainer);
        });
        // A details change leaves the statement ranges alone and rebuilds only the coverage info.
        treeSignalsProvider.GetDetailsChangedSignalId().Advise(lifetime, signalReceiver, () =>
        {
          myShellLocks.ReentrancyGuard.AssertGuarded();
          
          coverageInfoLifetimeDef.Terminate();
          coverageInfoLifetimeDef = Lifetimes.Define(lifetime);
          BuildCoverageInfoAsync(coverageInfoLifetimeDef.Lifetime, coverageSnapshotContainer);
        });
      });

    }

    private void BuildStatementRangesAsync(Lifetime lifetime, ILightContainer coverageSnapshotContainer)
    {
      var task = myStatementRangesBuilder.BuildStatementRangesAsync(lifetime, myDocument, myDocumentFilePath, coverageSnapshotContainer);
      // A faulted build is only logged. No field changes, so the previously installed collection
      // stays in use.
      task.ContinueWith(
        t => myLogger.LogAggregatedException(t.Exception, false),
        TaskContinuationOptions.OnlyOnFaulted);
      // The continuation runs on the guarded main-thread scheduler, so fields are updated and
      // signals fired on that thread. It is not cancellable, because staleness is handled by the
      // lifetime check in OnDocumentStatementRangesReady.
      task.ContinueWith(
        t => OnDocumentStatementRangesReady(lifetime, t.Result),
        CancellationToken.None,
        TaskContinuationOptions.OnlyOnRanToCompletion,
        myShellLocks.Tasks.GuardedMainThreadScheduler);
    }

    private void BuildCoverageInfoAsync(Lifetime lifetime, ILightContainer coverageSnapshotContainer)
    {
      var task = myStatementsCoverageInfoBuilder.BuildCoverageInfoAsync(lifetime, myDocumentFilePath, coverageSnapshotContainer);
      task.ContinueWith(
        t => myLogger.LogAggregatedException(t.Exception, false),
        TaskContinuationOptions.OnlyOnFaulted);
      task.ContinueWith(
        t => OnStatementsCoverageInfoReady(lifetime, t.Result),
        CancellationToken.None,
        TaskContinuationOptions.OnlyOnRanToCompletion,
        myShellLocks.Tasks.GuardedMainThreadScheduler);
    }

    private void OnDocumentStatementRangesReady(Lifetime lifetime, IDocumentStatementRangesCollection collection)
    {
      // A terminated lifetime means this result was superseded by a rebuild or its container is
      // gone. The collection is disposed here because nothing else owns it.
      if (lifetime.IsTerminated)
      {
        collection?.Dispose();
        return;
      }

      UpdateStatementRangesCollection(collection);

      // Example: ranges arrive first while the info flag is false, so nothing fires. When the info
      // arrives later, the ranges flag is true, so exactly one change fires.
      if (myStatementsCoverageInfoReady)
      {
        CoverageChanged.Fire(CoverageChangedEventArgs.Empty, myReadonlyToken);
      }

    }

    private void OnStatementsCoverageInfoReady(Lifetime lifetime, IStatementsCoverageDetailsCollection collection)
    {
      if (lifetime.IsTerminated)
      {
        collection?.Dispose();
        return;
      }

      UpdateCoverageDetailsCollection(collection);

      if (myDocumentStatementRangesReady)
      {
        CoverageChanged.Fire(CoverageChangedEventArgs.Empty, myReadonlyToken);
      }
    }

    /// <summary>
    /// Disposes the previously held collection before replacing it. The ready flag is set even for
    /// null, which is how clearing counts as ready.
    /// </summary>
    private void UpdateStatementRangesCollection(IDocumentStatementRangesCollection collection)
    {
      myStatementRangesCollection?.Dispose();
      myDocumentStatementRangesReady = true;
      myStatementRangesCollection = collection;

      // The subscription is bound to the new collection's lifetime. The handler is posted to the
      // dispatcher at high priority and reports only the changed statements, and only once
      // coverage info is ready.
      myStatementRangesCollection?.StatementRangesChanged.Advise(collection.Lifetime,
        args => myShellLocks.Dispatcher.BeginInvoke("DocumentCoverageMarkup.StatementRangesChanged", () =>
        {

          if (!myStatementsCoverageInfoReady) return;

          CoverageChanged.Fire(new CoverageChangedEventArgs(args.ChangedStatements, null, null),
            myReadonlyToken);

        }, TaskPriority.High));
    }

    /// <summary>
    /// Mirrors UpdateStatementRangesCollection for coverage details. Changes are reported by
    /// changed methods and are held back until the statement ranges are ready.
    /// </summary>
    private void UpdateCoverageDetailsCollection(IStatementsCoverageDetailsCollection collection)
    {
      myStatementsCoverageDetailsCollection?.Dispose();
      myStatementsCoverageInfoReady = true;
      myStatementsCoverageDetailsCollection = collection;

      myStatementsCoverageDetailsCollection?.CoverageDetailsChanged.Advise(collection.Lifetime,
        args => myShellLocks.Dispatcher.BeginInvoke("DocumentCoverageMarkup.CoverageDetailsChanged", () =>
        {

          if (!myDocumentStatementRangesReady) return;

          CoverageChanged.Fire(new CoverageChangedEventArgs(null, args.ChangedMethods, null),
            myReadonlyToken);

        }, TaskPriority.High));
    }

    /// <summary>
    /// Returns empty until both collections are installed. Under the shell read lock and the
    /// collection's read lock, it hashes the current document with the algorithm the ranges were
    /// built with. A checksum mismatch marks every range Outdated. ToList forces the lazy iterator
    /// to finish while the locks are still held.
    /// </summary>
    [NotNull, ItemNotNull]
    public IEnumerable<Pair<TextRange, StatementCoverageInfo>> GetCoverageOver(TextRange textRange)
    {
      myShellLocks.ReentrancyGuard.AssertGuarded();

      if (myStatementRangesCollection == null || myStatementsCoverageDetailsCollection == null)
        return EmptyList<Pair<TextRange, StatementCoverageInfo>>.InstanceList;

      using (myShellLocks.UsingReadLock())
      using (myStatementRangesCollection.ReadLock.Using())
      {
        var checksum = myChecksumsCache.GetOrCalculateChecksum(myDocument, myStatementRangesCollection.DocumentChecksum.AlgorithmId);
        var outdated = !ArrayUtil.Equals(myStatementRangesCollection.DocumentChecksum.Value, checksum);

        return BuildStatementsCoverageInfoRec(myStatementRangesCollection.GetStatementRangesOver(textRange), outdated, 0).ToList();
      }
    }

    /// <summary>
    /// Walks depth-first, yielding each range before its nested ranges, with zIndex equal to the
    /// depth. Example: range A containing B and C yields A at 0, then B at 1, then C at 1.
    /// </summary>
    [NotNull, ItemNotNull]
    private IEnumerable<Pair<TextRange, StatementCoverageInfo>> BuildStatementsCoverageInfoRec([NotNull, ItemNotNull] IEnumerable<IStatementTextRange> statementRanges, bool rangesOutdated, int zIndex)
    {
      foreach (var range in statementRanges)
      {
        StatementRangeStatus status;

        // Precedence is Outdated, then New for synthetic ids, then Modified for invalid ranges,
        // then Normal.
        if (rangesOutdated)
          status = StatementRangeStatus.Outdated;
        else if (range.StatementId.IsSynthetic())
          status = StatementRangeStatus.New;
        else if (!range.IsValid)
          status = StatementRangeStatus.Modified;
        else
          status = StatementRangeStatus.Normal;

        var statementInfo = new StatementInfo(range.StatementId, status, zIndex);
        var coverageDetails = myStatementsCoverageDetailsCollection.GetCoverageDetails(range.StatementId);

        var coverageInfo = new StatementCoverageInfo(statementInfo, coverageDetails);
        yield return Pair.Of(range.TextRange, coverageInfo);

        if (range.NestedStatements.IsNullOrEmpty()) continue;

        foreach (var nestedRange in BuildStatementsCoverageInfoRec(range.NestedStatements, rangesOutdated, zIndex + 1))
          yield return nestedRange;
      }
    }

    public ISignal<CoverageChangedEventArgs> CoverageChanged { get; }

    /// <summary>
    /// The collections are disposed directly, and terminating the lifetime ends the signal and all
    /// workspace subscriptions.
    /// </summary>
    public void Dispose()
    {
      myStatementRangesCollection?.Dispose();
      myStatementsCoverageDetailsCollection?.Dispose();
      myLifetimeDefinition.Terminate();
    }
  }
}
