/*
 * Adapts statement-range building to the solution coverage workspace by drawing on the document
 * changes tracker; for any other workspace each override defers to the base class. While the
 * tracker runs, documents are not rebuilt on every edit, line info for a checksum can come from
 * the tracker's saved states, and the tracker's newest saved state stands in when a document's
 * checksum is unknown. Collections created for solution coverage receive the tracker, the checksum
 * cache and the shell locks.
 */
using System;
using System.Collections.Generic;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Application.changes;
using JetBrains.Application.Threading;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
    [SolutionComponent]
    class SolutionCoverageDocumentStatementRangesBuilder : DocumentStatementRangesBuilder
    {
        private readonly ISolutionCoverageDocumentChangesTracker myDocumentChangesTracker;
        private readonly IDocumentChecksumsCache myDocumentChecksumsCache;
        private readonly IShellLocks myShellLocks;

        public SolutionCoverageDocumentStatementRangesBuilder(
            ILogger logger,
            ISolutionCoverageDocumentChangesTracker documentChangesTracker,
            IDocumentChecksumsCache documentChecksumsCache,
            ChangeManager changeManager,
            DocumentManager documentManager,
            IShellLocks shellLocks
        )
            : base(logger, changeManager, documentManager, documentChecksumsCache, shellLocks)
        {
            myDocumentChangesTracker = documentChangesTracker;
            myDocumentChecksumsCache = documentChecksumsCache;
            myShellLocks = shellLocks;
        }

        protected override void AttachRebuildEventToDocumentChanges(Lifetime lifetime, IDocument document, IWorkspaceContext workspaceContext, Action rebuildEventHandler)
        {
            if (!workspaceContext.IsSolutionCoverageWorkspace())
            {
                base.AttachRebuildEventToDocumentChanges(lifetime, document, workspaceContext, rebuildEventHandler);
                return;
            }

            // The base per-change rebuild is attached only while the tracker is not tracking;
            // WhenFalse hands over a lifetime that ends when IsTracking turns true, which detaches
            // it again.
            myDocumentChangesTracker.IsTracking.WhenFalse(lifetime, notTrackingLifetime =>
            {   // untracked document, rebuild on each change
                base.AttachRebuildEventToDocumentChanges(notTrackingLifetime, document, workspaceContext, rebuildEventHandler);
            });
        }

        protected override bool TryGetDocumentLinesInfoByChecksum(IDocument document, DocumentChecksum checksum, IWorkspaceContext workspaceContext,
            out DocumentLineInfo[] linesInfo)
        {
            // The base lookup is tried first; the tracker answers only for checksums it holds as
            // saved states, and only in a solution coverage workspace.
            if (base.TryGetDocumentLinesInfoByChecksum(document, checksum, workspaceContext, out linesInfo))
            {
                return true;
            }
            return workspaceContext.IsSolutionCoverageWorkspace() && myDocumentChangesTracker.TryGetLinesInfoByChecksum(document, checksum, out linesInfo);
        }

        protected override void GetDocumentInfoForUnknowChecksum(IDocument document, IWorkspaceContext workspaceContext,
            out DocumentChecksum checksum, out DocumentLineInfo[] linesInfo)
        {
            // Falls back to the base when the workspace is not solution coverage or the tracker
            // has no saved state; the base call then assigns both out values.
            if (!workspaceContext.IsSolutionCoverageWorkspace()
                || !myDocumentChangesTracker.TryGetLatestSavedState(document, out checksum, out linesInfo))
            {
                base.GetDocumentInfoForUnknowChecksum(document, workspaceContext, out checksum, out linesInfo);
            }
        }

        protected override DocumentStatementRangesCollection CreateDocumentStatementRangesCollection(IDocument document, DocumentChecksum documentChecksum, IWorkspaceContext workspaceContext, IList<StatementTextRange> sortedStatementRangesList)
        {
            if (!workspaceContext.IsSolutionCoverageWorkspace())
            {
                return base.CreateDocumentStatementRangesCollection(document, documentChecksum, workspaceContext, sortedStatementRangesList);
            }
            return new SolutionCoverageDocumentStatementRangesCollection(documentChecksum, sortedStatementRangesList, document, myDocumentChangesTracker, myDocumentChecksumsCache, myShellLocks);
        }
    }
}
