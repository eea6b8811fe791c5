/*
 * Caches document checksums per document and algorithm id, so each hash is computed by the
 * checksum calculator only once. A single dictionary maps each document to its own map from
 * algorithm id to hash bytes, and every access locks that outer dictionary. The constructor
 * subscribes to solution change notifications for the component's lifetime. When a project file
 * document change arrives, it drops that document's whole entry, so the next request hashes the
 * new text.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.changes;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
    [SolutionComponent]
    internal class DocumentChecksumsCache : IDocumentChecksumsCache
    {
        private readonly IDocumentChecksumsCalculator myDocumentChecksumsCalculator;
        private readonly IShellLocks myShellLocks;

        /// <summary>
        /// Outer key is the document and inner key the algorithm id. Both levels are guarded by
        /// locking this dictionary.
        /// </summary>
        private readonly IDictionary<IDocument, IDictionary<Guid, byte[]>> myCache;


        public DocumentChecksumsCache(Lifetime lifetime, IDocumentChecksumsCalculator documentChecksumsCalculator, ChangeManager changeManager, DocumentManager documentManager, IShellLocks shellLocks)
        {
            myDocumentChecksumsCalculator = documentChecksumsCalculator;
            myShellLocks = shellLocks;
            myCache = new Dictionary<IDocument, IDictionary<Guid, byte[]>>();

            changeManager.Changed2.Advise(lifetime,args =>
            {
                // Changes of other kinds give null here and leave the cache untouched.
                var change = args.ChangeMap.GetChange<ProjectFileDocumentChange>(documentManager.ChangeProvider);
                if (change == null) return;
                lock (myCache)
                {
                    // Every algorithm's entry for the document goes at once, since any edit makes
                    // all of its hashes stale.
                    myCache.Remove(change.Document);
                }
            });
        }

        public byte[] GetOrCalculateChecksum(IDocument document, Guid algorithmId)
        {
            lock (myCache)
            {
                var documentChecksumsWithAlgorithms = myCache.GetOrCreateValue(document, () => new Dictionary<Guid, byte[]>());
                // The hash is computed while the lock is held, so concurrent callers wait for it,
                // even callers asking about other documents.
                return documentChecksumsWithAlgorithms.GetOrCreateValue(algorithmId, () => myDocumentChecksumsCalculator.Checksum(document, algorithmId));
            }
        }
    }
}
