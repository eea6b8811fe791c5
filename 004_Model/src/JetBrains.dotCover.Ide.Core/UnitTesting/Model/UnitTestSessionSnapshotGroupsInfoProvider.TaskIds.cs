/*
 * Maps the remote task id of each test that CollectLeafTestElementsRec gathers under a run's
 * elements to a one-item list with that test's persistent id. Its filter admits every element, so
 * no test is skipped.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  internal partial class UnitTestSessionSnapshotGroupsInfoProvider
  {
    private IReadOnlyDictionary<string, IReadOnlyCollection<UnitTestPersistentElementId>> GetTaskIdsToElementIdsMap(IUnitTestRun run)
    {
      var result = new Dictionary<string, IReadOnlyCollection<UnitTestPersistentElementId>>();
      foreach (var element in run.Elements)
      {
        var leafTests = new List<IUnitTestElement>();
        CollectLeafTestElementsRec(element, _ => true, leafTests);

        foreach (var leafTest in leafTests)
          result[run.GetRemoteTaskForElement(leafTest).Id] = new List<UnitTestPersistentElementId> { leafTest.Id.ToPersistent() };
      }

      return result;
    }
  }
}
