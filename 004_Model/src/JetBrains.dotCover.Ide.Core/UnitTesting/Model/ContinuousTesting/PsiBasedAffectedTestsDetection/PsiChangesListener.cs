/*
 * Tracks which declarations in C# documents are touched by text edits and tells subscribers the
 * SourceCodeInfo of those declarations. Listening starts only after solution load and idle PSI
 * caches, and only while at least one subscriber registered through Advice exists. While
 * listening, opening an editor, a project context change or an edit marks documents dirty and asks
 * the async commit service for a commit. Before that commit, BuildRangesSourceCodeInfo walks the
 * PSI of the dirty documents in an interruptible read activity and stores per-document ranges of
 * functions, fields, constants, properties, events and accessors. OnChange shifts or extends those
 * stored ranges on each edit and raises a PsiChange with the infos the edit touched.
 * myDirtyDocuments and myRangesSourceCodeInfo are shared by all these paths and are cleared when
 * listening stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.Application.changes;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.dotCover.Ide.Core.SourceCodeMapping.Model.Psi;
using JetBrains.dotCover.Workspace.Contract.SourceCodeMapping;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Interfaces;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Files;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.TextControl;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection
{
  /// <summary>
  /// Solution component that acts both as a client of the async commit service (BeforeCommit,
  /// OnInterrupt) and as the source of PsiChange notifications.
  /// </summary>
  [SolutionComponent]
  public class PsiChangesListener : IAsyncCommitClient, IPsiChangesNotifier
  {
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly ILogger myLogger;
    [NotNull] private readonly ISolution mySolution;
    [NotNull] private readonly AsyncCommitService myCommitService;
    [NotNull] private readonly IPsiServices myPsiServices;
    [NotNull] private readonly DocumentManager myDocumentManager;
    [NotNull] private readonly IShellLocks myShellLocks;
    /// <summary>
    /// Subscribers added through Advice; whether this is empty decides whether listening is on and
    /// whether a running build is treated as cancelled.
    /// </summary>
    [NotNull] private readonly ICollectionEvents<Action<PsiChange>> myNotificationListeners;
    /// <summary>
    /// Per-document ranges paired with their SourceCodeInfo, where a null info marks an anonymous
    /// function. A document with no entry has not been built, so OnChange ignores edits to it.
    /// </summary>
    [NotNull] private readonly IDictionary<IDocument, IEnumerable<Pair<TextRange, SourceCodeInfo>>> myRangesSourceCodeInfo;
    /// <summary>
    /// Documents whose ranges must be rebuilt on the next commit; a non-empty set is what keeps a
    /// commit request worth holding.
    /// </summary>
    [NotNull] private readonly JetHashSet<IDocument> myDirtyDocuments;


    public PsiChangesListener(Lifetime lifetime, ILogger logger, ISolution solution, AsyncCommitService commitService,
                              IPsiServices psiServices, ITextControlManager textControlManager, ChangeManager changeManager,
                              DocumentManager documentManager, ProjectContext projectContext, ISolutionLoadTasksScheduler solutionLoadTasksScheduler,
                              IShellLocks shellLocks)
    {
      myLifetime = lifetime;
      myLogger = logger;
      mySolution = solution;
      myCommitService = commitService;
      myPsiServices = psiServices;
      myDocumentManager = documentManager;
      myShellLocks = shellLocks;
      myNotificationListeners = new CollectionEvents<Action<PsiChange>>(lifetime, "PsiChangesListener.NotificationListeners");
      myRangesSourceCodeInfo = new Dictionary<IDocument, IEnumerable<Pair<TextRange, SourceCodeInfo>>>();
      myDirtyDocuments = new JetHashSet<IDocument>();

      // Gates every subscription below; it becomes true only once the load task wires it to the
      // presence of listeners.
      var listenToChanges = new Property<bool>(lifetime, "PsiChangesListener.ListenToChanges");
      listenToChanges.WhenTrue(lifetime,
                               valueLifetime =>
                               {
                                 // Runs when listening turns off: the pending commit request is
                                 // dropped and all stored ranges are discarded, so turning
                                 // listening on again starts from a rebuild rather than stale
                                 // offsets.
                                 valueLifetime.AddAction(() =>
                                                         {
                                                           if (myDirtyDocuments.Any())
                                                           {
                                                             myCommitService.DropRequest(this);
                                                             myDirtyDocuments.Clear();
                                                           }
                                                           myRangesSourceCodeInfo.Clear();
                                                         });
                                 textControlManager.TextControls.AddRemove.Advise_Add(valueLifetime, args => OnTextControlOpened(args.Value));
                                 textControlManager.TextControls.AddRemove.Advise_Remove(valueLifetime, args => OnTextControlClosed(args.Value));
                                 // On a project context change, each already built document of
                                 // that project that is not yet dirty is marked dirty so it is
                                 // rebuilt. The read lock covers enumeration of project files, and
                                 // a commit is requested once, only if at least one document was
                                 // newly added.
                                 projectContext.ContextChanged.Advise(valueLifetime,
                                                                      project =>
                                                                      {
                                                                        var commitRequired = false;
                                                                        using (myShellLocks.UsingReadLock())
                                                                        {
                                                                          foreach (var file in project.GetAllProjectFiles())
                                                                          {
                                                                            var document = myDocumentManager.TryGetDocument(file);
                                                                            if (document != null && myRangesSourceCodeInfo.ContainsKey(document) && !myDirtyDocuments.Contains(document))
                                                                            {
                                                                              commitRequired = true;
                                                                              myDirtyDocuments.Add(document);
                                                                            }
                                                                          }
                                                                        }
                                                                        if (commitRequired)
                                                                        {
                                                                          myCommitService.RequestCommit(this);
                                                                        }
                                                                      });
                                 // OnChange itself filters these events down to project file
                                 // document changes.
                                 changeManager.Changed2.Advise(valueLifetime, OnChange);

                                 // even if there are no opened documents when lifetime begins, they still can be opened in future and they are going to cause Change event
                                 // we should handle these documents at least once, so we give a request for commit  here
                                 if (textControlManager.TextControls.Any())
                                 {
                                   // Open documents are marked dirty together and a single commit
                                   // is requested for all of them.
                                   myDirtyDocuments.AddRange(textControlManager.TextControls.Select(tc => tc.Document));
                                   myCommitService.RequestCommit(this);
                                 }
                               });

      // Initialization waits for the solution load to finish and then for the PSI caches to become
      // idle, once, before connecting listener presence to listenToChanges through the shell locks
      // queue.
      solutionLoadTasksScheduler.EnqueueTask(new SolutionLoadTask("PsiChangesListener.SolutionLoadTask.AfterDone", SolutionLoadTaskKinds.AfterDone, () =>
                                                                                                                                               {
                                                                                                                                                 myPsiServices.CachesState.IsIdle.WhenTrueOnce(lifetime,
                                                                                                                                                                                               () =>
                                                                                                                                                                                               {
                                                                                                                                                                                                 myShellLocks.ExecuteOrQueueEx(lifetime,
                                                                                                                                                                                                                               "PsiChangesListener.Initialize",
                                                                                                                                                                                                                               () =>
                                                                                                                                                                                                                               {
                                                                                                                                                                                                                                 var hasListeners = myNotificationListeners.CreateIsNotEmpty(lifetime);
                                                                                                                                                                                                                                 hasListeners.FlowInto(lifetime, listenToChanges);
                                                                                                                                                                                                                               });
                                                                                                               });
                                                                                                             }));
    }


    /// <summary>
    /// Updates the stored ranges of an edited document in place of a full rebuild and reports the
    /// declarations the edit hit; the document is still marked dirty so a rebuild follows.
    /// </summary>
    private void OnChange([NotNull] ChangeEventArgs args)
    {
      // Null when the change is not a document change of a project file; such changes are ignored.
      var change = args.ChangeMap.GetChange<ProjectFileDocumentChange>(myDocumentManager.ChangeProvider);
      if (change == null)
        return;

      IEnumerable<Pair<TextRange, SourceCodeInfo>> rangesSourceCodeInfo;
      if (!myRangesSourceCodeInfo.TryGetValue(change.Document, out rangesSourceCodeInfo))
        return;

      // OldExtent is in pre-edit offsets, which is the coordinate system of the stored ranges
      // being compared.
      var oldRange = change.OldExtent;
      var rangesSourceCodeInfoUpdated = new List<Pair<TextRange, SourceCodeInfo>>();
      var deprecatedInfos = new List<SourceCodeInfo>();
      Pair<TextRange, SourceCodeInfo>? rangeSourceCodeInfoSurroundingChange = null; 
      foreach (var pair in rangesSourceCodeInfo)
      {
        var range = pair.First;
        TextRange newRange;
        // Example: replacing 2 characters at [40,42) with 5 gives lengthDiff = 3, so a later range
        // [100,120) becomes [103,123).
        var lengthDiff = change.NewLength - change.OldLength;
        // The strict checks of the third case mean an edit touching a range boundary from inside
        // counts as partial overlap: for range [10,20) and edit [10,12), neither the after nor the
        // before case holds, 10 > 10 fails, and the info is deprecated. An edit ending exactly at
        // the range start is treated as before and shifts it.
        if (oldRange.StartOffset >= range.EndOffset)
        {
          // change is located after current range - no need in update
          newRange = range;
        }
        else if (oldRange.EndOffset <= range.StartOffset)
        {
          // change is located before current range - need shifting
          newRange = range.Shift(lengthDiff);
        }
        else if (oldRange.StartOffset > range.StartOffset && oldRange.EndOffset < range.EndOffset)
        {
          // change is located within current range - need extending
          // change can be applied to a string, in this case the range will become less, because we need to compare only literal parts
          newRange = range.ExtendRight(lengthDiff);

          // if two ranges are changed, we need to propagate notification for the larger one, because smaller one can be in test method
          // example: [[[$]]]Foo();
          if (rangeSourceCodeInfoSurroundingChange == null || !rangeSourceCodeInfoSurroundingChange.Value.First.Contains(range))
            rangeSourceCodeInfoSurroundingChange = pair;
        }
        else
        {
          // change is partially overlapped with current range - need removing
          newRange = range;
          // The range is kept unshifted; its offsets may be off until the rebuild triggered below
          // replaces the list.
          deprecatedInfos.Add(pair.Second);
        }
        // Every pair is kept, deprecated ones included, so the list length stays the same until a
        // rebuild.
        rangesSourceCodeInfoUpdated.Add(Pair.Of(newRange, pair.Second));
      }
      // Only one strictly enclosing range is reported. Ranges arrive in pre-order, so the
      // outermost enclosing declaration is seen first and nested ones it contains do not replace
      // it; for an edit inside an accessor body this reports the property.
      if (rangeSourceCodeInfoSurroundingChange != null)
        deprecatedInfos.Add(rangeSourceCodeInfoSurroundingChange.Value.Second);
      // A new list is stored instead of mutating the one being enumerated above.
      myRangesSourceCodeInfo[change.Document] = rangesSourceCodeInfoUpdated;

      // Null infos from anonymous function ranges are dropped here; listeners are called even when
      // the sequence is empty.
      RaiseNotifications(new PsiChange(deprecatedInfos.WhereNotNull(), change.ProjectFile));
      // Each handled edit marks the document dirty, so the approximate offsets computed above are
      // replaced by ranges built from the new PSI.
      myDirtyDocuments.Add(change.Document);
      myCommitService.RequestCommit(this);
    }


    /// <summary>
    /// Queues the newly shown document for a range build so later edits in it can be mapped.
    /// </summary>
    private void OnTextControlOpened([NotNull] ITextControl textControl)
    {
      myDirtyDocuments.Add(textControl.Document);
      myCommitService.RequestCommit(this);
    }


    /// <summary>
    /// Forgets the document's ranges; the commit request is dropped only when no other dirty
    /// document remains.
    /// </summary>
    private void OnTextControlClosed([NotNull] ITextControl textControl)
    {
      myRangesSourceCodeInfo.Remove(textControl.Document);

      if (!myDirtyDocuments.Contains(textControl.Document))
        return;

      myDirtyDocuments.Remove(textControl.Document);
      if (myDirtyDocuments.Count == 0)
        myCommitService.DropRequest(this);
    }


    /// <summary>
    /// Gives the commit service the build step to run for this client's commit request.
    /// </summary>
    [NotNull]
    public Action BeforeCommit()
    {
      return BuildRangesSourceCodeInfo;
    }


    /// <summary>
    /// Results go into a local dictionary and are published to myRangesSourceCodeInfo only on
    /// completion, so an interrupted run leaves earlier ranges in place.
    /// </summary>
    private void BuildRangesSourceCodeInfo()
    {
      var documentsToProcess = new List<IDocument>();
      var rangesSourceCodeInfo = new Dictionary<IDocument, IEnumerable<Pair<TextRange, SourceCodeInfo>>>();
      var activity = new InterruptableReadActivityThe(myLifetime, myShellLocks, AsyncActionIsCancelled)
                     {
                       FuncStart = () =>
                                   {
                                     myLogger.Info("Ranges building started");
                                     // The dirty set is taken and cleared at the start; edits
                                     // arriving during the run add documents again, and a later
                                     // commit builds them.
                                     documentsToProcess.AddRange(myDirtyDocuments);
                                     myDirtyDocuments.Clear();
                                   },
                       FuncRun = () =>
                                 {
                                   // Ranges come from PSI, so every document must be committed for
                                   // offsets to match the text.
                                   myPsiServices.Files.AssertAllDocumentAreCommitted();
                                   foreach (var document in documentsToProcess)
                                   {
                                     // Throws when the activity is interrupted, which leads to
                                     // FuncCancelled.
                                     InterruptableActivityCookie.CheckAndThrow();
                                     var file = document.GetPsiSourceFile(mySolution);
                                     // A document without a PSI source file gets no entry, so
                                     // OnChange keeps ignoring it.
                                     if (file == null)
                                       continue;

                                     // The file's resolve context is set for the walk, including
                                     // the SourceCodeInfo creation done by the collector.
                                     using (CompilationContextCookie.GetOrCreate(file.GetResolveContext()))
                                     {
                                       var files = myPsiServices.Files.GetPsiFiles(file);
                                       var sourceRangesSourceCodeInfo = new List<Pair<TextRange, SourceCodeInfo>>();
                                       foreach (var psiFile in files)
                                       {
                                         // A source file may yield several PSI files; ranges from
                                         // all of them are merged into one list per document.
                                         var collector = new FileRangesSourceCodeInfoCollector();
                                         psiFile.ProcessDescendants(collector);
                                         sourceRangesSourceCodeInfo.AddRange(collector.RangesSourceCodeInfo);
                                       }
                                       rangesSourceCodeInfo[document] = sourceRangesSourceCodeInfo;
                                     }
                                   }
                                 },
                       FuncCancelled = () =>
                                       {
                                         myLogger.Info("Ranges building cancelled");
                                         // With no subscribers left or the lifetime over, the work
                                         // is abandoned without rescheduling.
                                         if (AsyncActionIsCancelled())
                                           return;

                                         // Documents with no result yet are marked dirty again,
                                         // and a commit is requested if anything is still dirty,
                                         // including documents added during the run.
                                         foreach (var document in documentsToProcess.Where(document => !rangesSourceCodeInfo.ContainsKey(document)))
                                           myDirtyDocuments.Add(document);

                                         if (myDirtyDocuments.Any())
                                           myCommitService.RequestCommit(this);
                                       },
                       FuncCompleted = () =>
                                       {
                                         myLogger.Info("Ranges building completed");
                                         if (AsyncActionIsCancelled())
                                           return;

                                         // Built documents overwrite their entries; documents
                                         // outside this run keep what they had.
                                         foreach (var document in rangesSourceCodeInfo)
                                           myRangesSourceCodeInfo[document.Key] = document.Value;
                                       }
                       };

      activity.DoStart();
    }


    /// <summary>
    /// A build counts as cancelled once the component lifetime has ended or the last subscriber is
    /// gone.
    /// </summary>
    private bool AsyncActionIsCancelled()
    {
      return myLifetime.IsTerminated || myNotificationListeners.IsEmpty();
    }


    /// <summary>
    /// An interrupted commit is requested again so the build gets another run.
    /// </summary>
    public void OnInterrupt()
    {
      myCommitService.RequestCommit(this);
    }


    /// <summary>
    /// The first subscriber turns listening on through the listener-presence property, and removal
    /// of the last one when its lifetime ends turns it off.
    /// </summary>
    public void Advice(Lifetime lifetime, Action<PsiChange> onChange)
    {
      myNotificationListeners.Add(lifetime, onChange);
    }


    /// <summary>
    /// Listeners are called synchronously on the caller's thread, one after another.
    /// </summary>
    private void RaiseNotifications(PsiChange change)
    {
      foreach (var listener in myNotificationListeners)
        listener.Invoke(change);
    }


    /// <summary>
    /// True when the document has been built and no rebuild is pending, so its ranges match the
    /// last build.
    /// </summary>
    internal bool DocumentProcessed(IDocument document)
    {
      return myRangesSourceCodeInfo.ContainsKey(document) && !myDirtyDocuments.Contains(document);
    }


    /// <summary>
    /// Walks a PSI tree in pre-order and records range and info pairs, so an enclosing declaration
    /// always comes before the ones nested in it, which OnChange relies on.
    /// </summary>
    private class FileRangesSourceCodeInfoCollector : IRecursiveElementProcessor
    {
      public ICollection<Pair<TextRange, SourceCodeInfo>> RangesSourceCodeInfo { get; }


      public FileRangesSourceCodeInfoCollector()
      {
        RangesSourceCodeInfo = new List<Pair<TextRange, SourceCodeInfo>>();
      }


      /// <summary>
      /// Nodes inside anonymous functions are not visited; the whole function is recorded as one
      /// range instead.
      /// </summary>
      public bool InteriorShouldBeProcessed(ITreeNode element)
      {
        return !(element is IAnonymousFunctionExpression);
      }


      /// <summary>
      /// The walk never stops early and covers the whole file.
      /// </summary>
      public bool ProcessingIsFinished
      {
        get
        {
          return false;
        }
      }


      public void ProcessBeforeInterior(ITreeNode element)
      {
        // Lets a long walk react to interruption of the read activity.
        InterruptableActivityCookie.CheckAndThrow();
        if (NeedZeroSourceCodeInfoForElement(element))
        {
          // Anonymous functions get a null info: their range still takes part in shifting and
          // overlap checks, but nothing is reported for it.
          var range = element.GetDocumentRange();
          if (range.IsValid())
            RangesSourceCodeInfo.Add(Pair.Of(range.TextRange, (SourceCodeInfo) null));
        }
        else if (NeedSourceCodeInfoForElement(element))
        {
          var sourceCodeInfo = PsiSourceCodeInfoFactory.CreateSourceCodeInfoByTreeNode(element);
          // Nodes the factory cannot describe are left out entirely.
          if (sourceCodeInfo == null)
            return;
          var range = element.GetDocumentRange();
          if (range.IsValid())
            RangesSourceCodeInfo.Add(Pair.Of(range.TextRange, sourceCodeInfo));
        }
      }


      public void ProcessAfterInterior(ITreeNode element) {}


      /// <summary>
      /// Properties count only with at least one accessor that has a body, multiple event
      /// declarations are judged by their first event's accessors, and accessors by their own body,
      /// while function, field and constant declarations always count.
      /// </summary>
      private static bool NeedSourceCodeInfoForElement(ITreeNode element)
      {
        switch (element)
        {
          case IPropertyDeclaration propertyDeclaration:
            return propertyDeclaration.AccessorDeclarationsEnumerable.Any(ad => ad.HasCodeBody());
          case IMultipleEventDeclaration _:
            var multipleEventDeclaration = element.Children<IEventDeclaration>().FirstOrDefault();
            return multipleEventDeclaration != null && multipleEventDeclaration.AccessorDeclarationsEnumerable.Any(ad => ad.HasCodeBody());
          case IAccessorDeclaration accessorDeclaration:
            return accessorDeclaration.HasCodeBody();
          default:
            return element is IFunctionDeclaration || element is IFieldDeclaration || element is IConstantDeclaration;
        }
      }


      private static bool NeedZeroSourceCodeInfoForElement(ITreeNode element)
      {
        return element is IAnonymousFunctionExpression;
      }
    }
  }
}
