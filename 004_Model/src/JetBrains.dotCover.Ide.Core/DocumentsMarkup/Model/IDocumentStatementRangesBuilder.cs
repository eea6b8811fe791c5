/*
 * Contract for asynchronously building a document's statement ranges collection from the document,
 * its file path and a coverage snapshot container, all bound to a lifetime.
 */
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  public interface IDocumentStatementRangesBuilder
  {
    Task<IDocumentStatementRangesCollection> BuildStatementRangesAsync(
      Lifetime lifetime,
      IDocument document, 
      FileSystemPath documentFilePath, 
      ILightContainer coverageSnapshotContainer);
  }
}
