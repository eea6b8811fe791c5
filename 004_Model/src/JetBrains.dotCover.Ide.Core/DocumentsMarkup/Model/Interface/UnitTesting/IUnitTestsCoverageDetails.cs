/*
 * Adds test-based detail to the basic covered flag: an outdated flag, test counts split by failure
 * and staleness, and the covering tests, each paired with the session it belongs to.
 */
using System.Collections.Generic;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting
{
  public interface IUnitTestsCoverageDetails : IStatementCoverageDetails
  {
    bool Outdated { get; }
    
    int TotalTestsCount { get; }
    int FailedTestsCount { get; }
    int OutdatedTestsCount { get; }

    IEnumerable<Pair<IUnitTestElement, IUnitTestSession>> GetCoveringTests();
  }
}
