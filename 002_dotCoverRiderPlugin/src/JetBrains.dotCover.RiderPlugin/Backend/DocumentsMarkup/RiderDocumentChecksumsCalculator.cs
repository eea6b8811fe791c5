/*
 * Supplies the text used for document checksums, with line separators rewritten to the document's
 * original line endings.
 */
using System;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.Documents;
using JetBrains.Text;
using JetBrains.Util;
using JetBrains.Util.Text;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model;

namespace JetBrains.dotCover.RiderPlugin.Backend.DocumentsMarkup
{
  [SolutionComponent]
  internal class RiderDocumentChecksumsCalculator : DocumentChecksumsCalculator
  {
    readonly HostDocumentOperationsImpl myDocumentOperationsImpl;

    public RiderDocumentChecksumsCalculator(HostDocumentOperationsImpl documentOperationsImpl)
    { 
      myDocumentOperationsImpl = documentOperationsImpl;
    }

    protected override IBuffer GetDocumentBufferForChecksumCalculation(IDocument document)
    {
      
      // The line ending comes from the host's document operations. Unifying to it makes the
      // checksum depend on that ending rather than on the separators held in the in-memory buffer.
      var lineEnding = 
        myDocumentOperationsImpl.GetOriginalLineEndings(document);
      return new StringBuffer(LineEndings.UnifyLineSeparators(document.Buffer, lineEnding));
    }
  }
}
