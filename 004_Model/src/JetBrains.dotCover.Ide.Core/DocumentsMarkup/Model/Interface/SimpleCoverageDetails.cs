/*
 * Coverage details holding only a covered flag; the private constructor means callers use the
 * shared Covered and Uncovered instances.
 */
namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface
{
  public class SimpleCoverageDetails : IStatementCoverageDetails
  {
    public static SimpleCoverageDetails Covered = new SimpleCoverageDetails(true);
    public static SimpleCoverageDetails Uncovered = new SimpleCoverageDetails(false);

    public bool IsCovered { get; private set; }

    private SimpleCoverageDetails(bool isCovered)
    {
      IsCovered = isCovered;
    }
  }
}
