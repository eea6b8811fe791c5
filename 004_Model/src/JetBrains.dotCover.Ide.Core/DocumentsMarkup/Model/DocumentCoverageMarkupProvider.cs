/*
 * Creates and caches one DocumentCoverageMarkup per document and keeps it alive by counting caller
 * lifetimes. Each lifetime passed to TryGetOrCreateCoverageMarkup is registered with the
 * document's holder. When the last registered lifetime ends, the holder's own lifetime terminates,
 * which disposes the markup and drops the cached entry. TryGetCoverageMarkup only looks up an
 * existing markup and does not extend its life.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  [SolutionComponent]
  internal class DocumentCoverageMarkupProvider : IDocumentCoverageMarkupProvider
  {
    [NotNull] private readonly DocumentManager myDocumentManager;
    [NotNull] private readonly IActiveWorkspaceTracker myActiveWorkspaceTracker;
    [NotNull] private readonly IDocumentStatementRangesBuilder myDocumentStatementRangesBuilder;
    [NotNull] private readonly IDocumentStatementsCoverageInfoBuilder myDocumentStatementsCoverageInfoBuilder;
    [NotNull] private readonly IDocumentChecksumsCache myDocumentChecksumsCache;
    [NotNull] private readonly IShellLocks myShellLocks;
    [NotNull] private readonly IDictionary<IDocument, DocumentMarkupHolder> myDocumentMarkups;

    public DocumentCoverageMarkupProvider(
      [NotNull] DocumentManager documentManager,
      [NotNull] IActiveWorkspaceTracker activeWorkspaceTracker,
      [NotNull] IDocumentStatementRangesBuilder documentStatementRangesBuilder,
      [NotNull] IDocumentStatementsCoverageInfoBuilder documentStatementsCoverageInfoBuilder,
      [NotNull] IDocumentChecksumsCache documentChecksumsCache,
      [NotNull] IShellLocks shellLocks)
    {
      myDocumentManager = documentManager;
      myActiveWorkspaceTracker = activeWorkspaceTracker;
      myDocumentStatementRangesBuilder = documentStatementRangesBuilder;
      myDocumentStatementsCoverageInfoBuilder = documentStatementsCoverageInfoBuilder;
      myDocumentChecksumsCache = documentChecksumsCache;
      myShellLocks = shellLocks;
      myDocumentMarkups = new Dictionary<IDocument, DocumentMarkupHolder>();
    }

    public IDocumentCoverageMarkup TryGetOrCreateCoverageMarkup(IDocument document, Lifetime lifetime)
    {
      // The path comes from the project file's location when there is one, and falls back to the
      // document's file path. It is resolved under the shell read lock.
      if (!myDocumentMarkups.TryGetValue(document, out var documentMarkupHolder))
      {
        FileSystemPath projectFilePath = null;
        using (myShellLocks.UsingReadLock())
        {
          var projectFile = myDocumentManager.TryGetProjectFile(document);
          if (projectFile != null)
            projectFilePath = projectFile.Location;
          if (projectFilePath.IsNullOrEmpty())
            projectFilePath = myDocumentManager.TryGetDocumentFilePath(document);
        }

        // If no path is found, nothing is cached, so a later call tries again.
        if (projectFilePath.IsNullOrEmpty()) return null;

        var documentMarkup = new DocumentCoverageMarkup(
          document,
          projectFilePath,
          myActiveWorkspaceTracker,
          myDocumentStatementRangesBuilder,
          myDocumentStatementsCoverageInfoBuilder,
          myDocumentChecksumsCache,
          myShellLocks);

        documentMarkupHolder = new DocumentMarkupHolder(documentMarkup);
        // The entry is added against the holder's lifetime, so it is removed when the markup is
        // disposed.
        myDocumentMarkups.Add(documentMarkupHolder.Lifetime, document, documentMarkupHolder);
      }

      // Runs for both new and existing holders, so every caller lifetime extends the markup's
      // life.
      documentMarkupHolder.KeepDocumentMarkupAlive(lifetime);

      return documentMarkupHolder.DocumentMarkup;
    }

    public IDocumentCoverageMarkup TryGetCoverageMarkup(IDocument document)
    {
      if (!myDocumentMarkups.TryGetValue(document, out var documentMarkupHolder)) return null;

      return documentMarkupHolder.DocumentMarkup;
    }

    /// <summary>
    /// Owns one markup together with the set of caller lifetimes that keep it alive.
    /// </summary>
    private class DocumentMarkupHolder
    {
      [NotNull] public IDocumentCoverageMarkup DocumentMarkup { get; private set; }

      [NotNull] private readonly LifetimeDefinition myLifetimeDefinition;
      [NotNull] private readonly ISet<Lifetime> myDocumentMarkupLifetimes;

      public DocumentMarkupHolder([NotNull] DocumentCoverageMarkup documentMarkup)
      {
        DocumentMarkup = documentMarkup;

        myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Definition);
        // When the holder's lifetime terminates, the markup is disposed and the reference is
        // cleared.
        myLifetimeDefinition.Lifetime.AddAction(() =>
        {
          DocumentMarkup.Dispose();
          DocumentMarkup = null;
        });
        myDocumentMarkupLifetimes = new JetHashSet<Lifetime>();
      }

      public Lifetime Lifetime => myLifetimeDefinition.Lifetime;

      public void KeepDocumentMarkupAlive(Lifetime lifetime)
      {
        // A lifetime that is already registered is ignored, so it is counted only once. Example:
        // L1 and L2 are registered. When L1 ends the count is 1 and the markup is kept. When L2
        // ends the count is 0 and the holder terminates.
        if (myDocumentMarkupLifetimes.Contains(lifetime)) return;

        myDocumentMarkupLifetimes.Add(lifetime);

        lifetime.AddAction(() =>
        {
          myDocumentMarkupLifetimes.Remove(lifetime);

          if (myDocumentMarkupLifetimes.Count == 0)
            myLifetimeDefinition.Terminate();
        });
      }
    }
  }
}
