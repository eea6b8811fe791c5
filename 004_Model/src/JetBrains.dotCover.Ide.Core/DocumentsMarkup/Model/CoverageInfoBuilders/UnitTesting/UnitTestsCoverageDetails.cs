/*
 * Holds the covering-test counts and the outdated flag for one statement as fixed values. The list
 * of covering tests is not stored here; each call fetches it from the owning collection by
 * statement id.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.UnitTesting
{
  public class UnitTestsCoverageDetails : IUnitTestsCoverageDetails, IStatementCoverageDetails
  {
    private readonly UnitTestsCoverageDetailsCollection myCollection;
    private readonly StatementId myStatementId;

    public bool Outdated { get; }

    public int TotalTestsCount { get; }

    public int FailedTestsCount { get; }

    public int OutdatedTestsCount { get; }
    
    /// <summary>
    /// The counts are passed in already computed. Because the properties are get-only, they never
    /// change after construction.
    /// </summary>
    internal UnitTestsCoverageDetails(
      [NotNull] UnitTestsCoverageDetailsCollection collection,
      [NotNull] StatementId statementId,
      bool outdated,
      int totalTestsCount,
      int failedTestsCount,
      int outdatedTestsCount)
    {
      myCollection = collection;
      myStatementId = statementId;
      Outdated = outdated;
      TotalTestsCount = totalTestsCount;
      FailedTestsCount = failedTestsCount;
      OutdatedTestsCount = outdatedTestsCount;
    }

    public bool IsCovered
    {
      // A statement counts as covered when at least one test covers it, however many of those
      // tests failed or are outdated.
      get { return TotalTestsCount > 0; }
    }

    public IEnumerable<Pair<IUnitTestElement, IUnitTestSession>> GetCoveringTests()
    {
      return myCollection.GetCoveringTests(myStatementId);
    }
  }
}
