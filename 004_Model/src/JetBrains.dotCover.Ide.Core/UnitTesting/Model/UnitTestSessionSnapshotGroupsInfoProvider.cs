/*
 * Maps the elements of a unit test run to the keys under which their coverage snapshots are
 * grouped, choosing the key scheme from the run strategy. For .NET Core runs the key is the VSTest
 * test case id, taken from the test case's properties or recomputed from the executor URI, source
 * and fully qualified name. Both dispatch and mapping run under the shell read lock and the unit
 * test read lock.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using JetBrains.Application.Threading;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.DotNetCore;
using JetBrains.ReSharper.UnitTestFramework.DotNetCore.DotNetVsTest;
using JetBrains.ReSharper.UnitTestFramework.DotNetCore.DotNetVsTest.v1;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTesting.MSTest.Provider.Execution;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  [SolutionComponent]
  internal partial class UnitTestSessionSnapshotGroupsInfoProvider : IUnitTestSessionSnapshotGroupsInfoProvider
  {
    private readonly ILogger myLogger;
    private readonly IShellLocks myShellLocks;
    private readonly IDotNetVsTestCaseMap myTestCaseMap;


    public UnitTestSessionSnapshotGroupsInfoProvider(ILogger logger, IShellLocks shellLocks, IDotNetVsTestCaseMap testCaseMap)
    {
      myLogger = logger;
      myShellLocks = shellLocks;
      myTestCaseMap = testCaseMap;
    }


    /// <summary>
    /// Strategies are tested in order, so a strategy that is both a .NET Core and an MSTest
    /// strategy gets the test case map. MSTest runs always get an empty map.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyCollection<UnitTestPersistentElementId>> GetRawSnapshotGroupNamesToElementIdsMap(IUnitTestRun run)
    {
      using (myShellLocks.UsingReadLock())
      using (UT.ReadLock())
      {
        if (run.RunStrategy is IDotNetCoreTestRunStrategy)
          return GetTestCaseIdsToElementIdsMap(run);

        if (run.RunStrategy is MsTestRunStrategyBase)
          return new Dictionary<string, IReadOnlyCollection<UnitTestPersistentElementId>>();

        return GetTaskIdsToElementIdsMap(run);
      }
    }

    
    private IReadOnlyDictionary<string, IReadOnlyCollection<UnitTestPersistentElementId>> GetTestCaseIdsToElementIdsMap(IUnitTestRun run)
    {
      var result = new Dictionary<string, IReadOnlyCollection<UnitTestPersistentElementId>>();
      // Elements with no mapped test case are skipped. Each key maps to a one-element list, and if
      // two elements share a test case id the later element replaces the earlier one.
      foreach (var element in run.Elements)
      {
        // ReSharper disable once LocalVariableHidesMember
        var testCase = myTestCaseMap.TestCase(element);
        if (testCase != null)
        {
          var testCaseId = testCase.Properties.Get<string>("TestCase.Id");
          if (CollectionUtil.IsNullOrEmpty(testCaseId))
          {
            testCaseId = CalculateTestCaseId(testCase);
            myLogger.Trace("Failed to get \"TestCase.Id\" property for TestCase {0}, using calculated Id={1}", testCase.FullyQualifiedName, testCaseId);
          }
          
          result[testCaseId] = new List<UnitTestPersistentElementId> { element.Id.ToPersistent() };
        }
      }

      return result;
    }


    /// <summary>
    /// Hashes the concatenation of the executor URI, the test source and the fully qualified name
    /// as UTF-16 bytes with SHA-1. The first 16 of the 20 hash bytes become a Guid, which is
    /// returned in its hyphenated form.
    /// </summary>
    private static string CalculateTestCaseId(TestCase testCase)
    {
      // Should match test adapter implementation

      var testCaseSource = testCase.Properties.Get<string>("TestCase.Source");
      // A source such as C:\Build\Tests.dll that exists on disk contributes only Tests.dll, so the
      // id does not depend on the folder; a source that is not an existing file is used as given.
      if (File.Exists(testCaseSource))
      {
        // If source is filesystem path, use only the file name part
        testCaseSource = Path.GetFileName(testCaseSource);
      }

      var executorUri = new System.Uri(testCase.Properties.Get<string>("TestCase.ExecutorUri"));
      var fullyQualifiedName = testCase.Properties.Get<string>("TestCase.FullyQualifiedName");

      // E.g. file:///C:/Users/.../AppData/Local/JetBrains/Installations/ReSharperPlatformVs15/Tmp/.vsMstest/TraitParserTest.dll::Projects_dotCover_Core_Core_ReSharper_Addin_Tests_Project_Tests__Traits_TraitParserTest_Simple
      // E.g. executor://mstestadapter/v1::C:\Program Files\dotnet\shared\Microsoft.NETCore.App\3.1.11\testhost.dll::System.Tests.ComponentModelTests::GetConstructor_ParameterInfo_ReturnsExpected(type: typeof(Comparer<int>), parameters: new Type[] { typeof(IComparer<int>) }, expected: typeof(Comparer<int>).GetConstructor(new Type[] { typeof(IComparer<int>) })) [/DataSource]
      var stringToHash = $"{executorUri}{testCaseSource}{fullyQualifiedName}";

#pragma warning disable CA5351
      using var hasher = SHA1.Create();
#pragma warning restore CA5351
      var hash = hasher.ComputeHash(Encoding.Unicode.GetBytes(stringToHash));
      // Fill with zeros as needed to guarantee GUID-sized (128 bit) array
      var guidBytes = new byte[16];
      System.Array.Copy(hash, guidBytes, 16);
      var guid = new System.Guid(guidBytes);

      return guid.ToString();
    }
    

    private static void CollectLeafTestElementsRec(IUnitTestElement element, System.Func<IUnitTestElement, bool> includeElement, ICollection<IUnitTestElement> result)
    {
      if (!element.IsValid() || !includeElement(element))
        return;

      if (element.IsOfKind(UnitTestElementKind.Test) && element.Children.IsEmpty())
        result.Add(element);

      foreach (var child in element.Children)
        CollectLeafTestElementsRec(child, includeElement, result);
    }
  }
}
