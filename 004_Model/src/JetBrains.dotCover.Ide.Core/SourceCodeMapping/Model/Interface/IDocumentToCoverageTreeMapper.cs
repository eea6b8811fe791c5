/*
 * Maps a document offset to a coverage tree node id within a given snapshot container; the Try
 * pattern returns false when no node is found.
 */
using JetBrains.DocumentModel;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;

namespace JetBrains.dotCover.Ide.Core.SourceCodeMapping.Model.Interface
{
  public interface IDocumentToCoverageTreeMapper
  {
    bool TryGetCoverageNodeIdByDocumentOffset(
      DocumentOffset documentOffset,
      ILightContainer snapshotContainer,
      out CoverageNodeId coverageNodeId);
  }
}
