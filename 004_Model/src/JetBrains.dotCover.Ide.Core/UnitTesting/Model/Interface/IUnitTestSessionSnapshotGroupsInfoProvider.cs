/*
 * For a unit test run, maps raw snapshot group names to read-only collections of the persistent
 * element ids in each group.
 */
using System.Collections.Generic;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface
{
  public interface IUnitTestSessionSnapshotGroupsInfoProvider
  {
    IReadOnlyDictionary<string, IReadOnlyCollection<UnitTestPersistentElementId>>
      GetRawSnapshotGroupNamesToElementIdsMap(IUnitTestRun run);
  }
}
