/*
 * Contract returning a document's checksum bytes for the algorithm chosen by a Guid.
 */
using System;
using JetBrains.DocumentModel;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  public interface IDocumentChecksumsCache
  {
    byte[] GetOrCalculateChecksum(IDocument document, Guid algorithmId);
  }
}
