/*
 * Base coverage details for a statement, exposing only whether it is covered; the unit test
 * details type extends it.
 */
namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface
{
  public interface IStatementCoverageDetails
  {
    bool IsCovered { get; }
  }
}
