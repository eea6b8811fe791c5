/*
 * Contract for asynchronously producing per-statement coverage details for a file path from a
 * coverage snapshot container. Unlike the statement ranges builder, it takes no document, only the
 * path and a lifetime.
 */
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  public interface IDocumentStatementsCoverageInfoBuilder
  {
    Task<IStatementsCoverageDetailsCollection> BuildCoverageInfoAsync(
      Lifetime lifetime,
      FileSystemPath documentFilePath,
      ILightContainer coverageSnapshotContainer);
  }
}
