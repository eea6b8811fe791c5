/*
 * Contract computing a document's checksum as bytes, with the algorithm selected by a Guid.
 */
using System;
using JetBrains.DocumentModel;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  public interface IDocumentChecksumsCalculator
  {
    byte[] Checksum(IDocument document, Guid algorithmId);
  }
}
