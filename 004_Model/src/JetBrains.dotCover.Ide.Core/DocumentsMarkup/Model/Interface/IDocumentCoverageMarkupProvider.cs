/*
 * Gives access to a document's coverage markup. One method may create it under a lifetime, the
 * other only looks it up, and both can return null.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface
{
  public interface IDocumentCoverageMarkupProvider
  {
    [CanBeNull]
    IDocumentCoverageMarkup TryGetOrCreateCoverageMarkup(IDocument document, Lifetime lifetime);
    [CanBeNull]
    IDocumentCoverageMarkup TryGetCoverageMarkup(IDocument document);
  }
}
