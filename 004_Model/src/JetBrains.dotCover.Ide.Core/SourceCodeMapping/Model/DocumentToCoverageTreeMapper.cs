/*
 * Maps a document offset to a coverage node id in a given snapshot. The offset is resolved to the
 * PSI tree node at that position, and the node is turned into a SourceCodeInfo by
 * PsiSourceCodeInfoFactory. That info is then looked up by the snapshot container's
 * ISourceCodeToCoverageTreeMapper. Every failed step returns false with a null id.
 */
using JetBrains.Application.Threading;
using JetBrains.DocumentModel;
using JetBrains.dotCover.Ide.Core.SourceCodeMapping.Model.Interface;
using JetBrains.dotCover.Ide.Core.SourceCodeMapping.Model.Psi;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.SourceCodeMapping;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Files;
using JetBrains.ReSharper.Psi.Tree;

namespace JetBrains.dotCover.Ide.Core.SourceCodeMapping.Model
{
  [SolutionComponent]
  internal class DocumentToCoverageTreeMapper : IDocumentToCoverageTreeMapper
  {
    private readonly ISolution mySolution;

    private readonly IPsiServices myPsiServices;
    private readonly IShellLocks myShellLocks;

    public DocumentToCoverageTreeMapper(
      ISolution solution,
      IPsiServices psiServices,
      IShellLocks shellLocks
      )
    {
      mySolution = solution;
      myPsiServices = psiServices;
      myShellLocks = shellLocks;
    }
    
    public bool TryGetCoverageNodeIdByDocumentOffset(DocumentOffset documentOffset, ILightContainer snapshotContainer, out CoverageNodeId coverageNodeId)
    {
      // The document range is translated into PSI tree coordinates, which requires all documents
      // to be committed, and this is asserted first.
      myPsiServices.Files.AssertAllDocumentAreCommitted();
      
      coverageNodeId = null;
      var psiSourceFile = documentOffset.Document.GetPsiSourceFile(mySolution);
      if (psiSourceFile == null) return false;
      var documentRange = new DocumentRange(documentOffset.Document, documentOffset.Offset).Shift(1);
      // KnownLanguage.ANY takes whichever PSI file of the source file covers the range.
      var psiFile = psiSourceFile.GetPsiFile(KnownLanguage.ANY, documentRange);
      if (psiFile == null) return false;
      var treeTextRange = psiFile.Translate(documentRange);
      var treeNode = psiFile.FindNodeAt(treeTextRange);
      if (treeNode == null) return false;

      // This is null when no enclosing declaration can be described, for example inside an
      // interface.
      var sourceCodeInfo = PsiSourceCodeInfoFactory.CreateSourceCodeInfoByTreeNode(treeNode);
      if (sourceCodeInfo == null)
        return false;

      // The mapper comes from the snapshot's own container, so the id found belongs to that
      // snapshot.
      var sourceCodeToCoverageTreeMapper = snapshotContainer.GetComponent<ISourceCodeToCoverageTreeMapper>();
      
      coverageNodeId = sourceCodeToCoverageTreeMapper.TryFindCoverageNode(sourceCodeInfo);
      return coverageNodeId != null;
    }
  }
}
