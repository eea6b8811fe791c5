/*
 * Counts, for one method, how many tests cover each statement and how many of those failed or are
 * outdated. It does this without keeping a full per-statement count for tests that cover the whole
 * method. A method-level coverage info raises three method-wide counters and lowers a
 * per-statement delta for each statement it lists. Any other info type only raises the deltas of
 * the statements it lists. GetCoveringTestsCount adds a statement's delta to the method-wide
 * count, so its result reflects the tests added so far.
 */
using System.Collections.Generic;
using JetBrains.Util;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.UnitTesting
{
  internal class MethodCoverageState
  {
    private int myTotalTestsCount;
    private int myFailedTestsCount;
    private int myOutdatedTestsCount;
    /// <summary>
    /// These maps are keyed by statement index. A missing key means a delta of zero, so that
    /// statement simply reports the method-wide count.
    /// </summary>
    private readonly IDictionary<int, int> myTotalTestsCountDeltas;
    private readonly IDictionary<int, int> myFailedTestsCountDeltas;
    private readonly IDictionary<int, int> myOutdatedTestsCountDeltas;

    public MethodCoverageState()
    {
      myTotalTestsCountDeltas = new Dictionary<int, int>();
      myFailedTestsCountDeltas = new Dictionary<int, int>();
      myOutdatedTestsCountDeltas = new Dictionary<int, int>();
    }

    public bool Outdated { get; private set; }

    public void GetCoveringTestsCount(int statementIndex, out int totalTestsCount, out int failedTestsCount, out int outdatedTestsCount)
    {
      totalTestsCount = myTotalTestsCount;
      failedTestsCount = myFailedTestsCount;
      outdatedTestsCount = myOutdatedTestsCount;

      int delta;

      if (myTotalTestsCountDeltas.TryGetValue(statementIndex, out delta))
        totalTestsCount += delta;

      if (myFailedTestsCountDeltas.TryGetValue(statementIndex, out delta))
        failedTestsCount += delta;

      if (myOutdatedTestsCountDeltas.TryGetValue(statementIndex, out delta))
        outdatedTestsCount += delta;
    }

    public void AddCoveringTest(StatementsCoverageInfo statementsCoverageInfo, bool testFailed, bool testOutdated)
    {
      // One outdated coverage info marks the whole method outdated, and nothing here ever clears
      // the flag.
      Outdated |= statementsCoverageInfo.Outdated;

      if (statementsCoverageInfo.InfoType == CoverageInfoType.MethodCoverage)
      {
        myTotalTestsCount++;

        if (testFailed)
          myFailedTestsCount++;

        if (testOutdated)
          myOutdatedTestsCount++;
      }

      // Example: a method-level test that lists statement 3 and a test of another info type that
      // lists statement 5 give a total of 1 with deltas 3:-1 and 5:+1. Statement 3 then reports 0,
      // statement 5 reports 2, and statement 7 reports 1.
      foreach (var statementIndex in statementsCoverageInfo.StatementIndices)
      {
        var totalTestsCountDelta = myTotalTestsCountDeltas.GetValueSafe(statementIndex);
        if (statementsCoverageInfo.InfoType == CoverageInfoType.MethodCoverage)
          myTotalTestsCountDeltas[statementIndex] = totalTestsCountDelta - 1;
        else
          myTotalTestsCountDeltas[statementIndex] = totalTestsCountDelta + 1;

        if (testFailed)
        {
          var failedTestsCountDelta = myFailedTestsCountDeltas.GetValueSafe(statementIndex);
          if (statementsCoverageInfo.InfoType == CoverageInfoType.MethodCoverage)
            myFailedTestsCountDeltas[statementIndex] = failedTestsCountDelta - 1;
          else
            myFailedTestsCountDeltas[statementIndex] = failedTestsCountDelta + 1;
        }

        if (testOutdated)
        {
          var outdatedTestsCountDelta = myOutdatedTestsCountDeltas.GetValueSafe(statementIndex);
          if (statementsCoverageInfo.InfoType == CoverageInfoType.MethodCoverage)
            myOutdatedTestsCountDeltas[statementIndex] = outdatedTestsCountDelta - 1;
          else
            myOutdatedTestsCountDeltas[statementIndex] = outdatedTestsCountDelta + 1;
        }
      }
    }
  }
}
