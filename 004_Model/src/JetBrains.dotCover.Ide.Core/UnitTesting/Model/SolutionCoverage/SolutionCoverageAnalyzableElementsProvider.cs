/*
 * Decides which unit-test elements count for solution coverage and maps them to persistent ids,
 * choosing rules by the run strategy each element has under the coverage host. IsAnalyzableElement
 * and GetAnalyzableElementIds apply the same three cases, both under the shell read lock and the
 * unit-test read lock. .NET Core elements need a test case in the VsTest case map, MSTest elements
 * must be tests, and any other element must be a test with no children.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Threading;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.DotNetCore;
using JetBrains.ReSharper.UnitTestFramework.DotNetCore.DotNetVsTest;
using JetBrains.ReSharper.UnitTestFramework.Strategy;
using JetBrains.ReSharper.UnitTesting.MSTest.Provider.Execution;
using JetBrains.Util;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageAnalyzableElementsProvider : ISolutionCoverageAnalyzableElementsProvider
  {
    private readonly IShellLocks myShellLocks;
    private readonly IDotNetVsTestCaseMap myTestCaseMap;
    private readonly IHostProvider myCoverageHostProvider;

    public SolutionCoverageAnalyzableElementsProvider(IShellLocks shellLocks, IDotNetVsTestCaseMap testCaseMap, UnitTestHost unitTestHost)
    {
      myShellLocks = shellLocks;
      myTestCaseMap = testCaseMap;
      myCoverageHostProvider = unitTestHost.GetProvider(CoverageHostProviderConstants.ProviderId);
    }
    
    public bool IsAnalyzableElement(IUnitTestElement element)
    {
      using (myShellLocks.UsingReadLock())
      using (UT.ReadLock())
      {
        switch (element.GetRunStrategy(myCoverageHostProvider))
        {
          case IDotNetCoreTestRunStrategy _:
            return myTestCaseMap.TestCase(element) != null;
          case MsTestRunStrategyBase _:
            // Dynamic MSTest tests are not analyzable on their own; GetAnalyzableElementIds counts
            // them through their parent instead.
            return element.IsOfKind(UnitTestElementKind.Test) &&
                   !element.IsDynamic();
          default:
            return element.IsOfKind(UnitTestElementKind.Test) && element.Children.IsEmpty();
        }
      }
    }

    public IReadOnlyCollection<UnitTestPersistentElementId> GetAnalyzableElementIds(IEnumerable<IUnitTestElement> elements)
    {
      var elementIds = new JetHashSet<UnitTestPersistentElementId>();
        
      using (myShellLocks.UsingReadLock())
      using (UT.ReadLock())
      {
        foreach (var element in elements)
        {
          switch (element.GetRunStrategy(myCoverageHostProvider))
          {
            case IDotNetCoreTestRunStrategy _:
            {
              // The element itself is checked first, then each parent in turn, so a node below the
              // test case level resolves to the nearest ancestor that has one; if none does, the
              // element is skipped.
              var testCase = TryGetAncestorElementCorrespondingToTestCase(element);
              if (testCase == null)
                continue;
              
              elementIds.Add(testCase.Id.ToPersistent());
              break;
            }
            case MsTestRunStrategyBase _:
            {
              if (!element.IsOfKind(UnitTestElementKind.Test))
                continue;

              // A dynamic test is reported by its parent's id, and the hash set collapses
              // duplicates, so three dynamic rows under one parent add a single id.
              elementIds.Add(element.IsDynamic() 
                ? element.Parent.Id.ToPersistent() 
                : element.Id.ToPersistent());
              break;
            }
            default:
              if (element.IsOfKind(UnitTestElementKind.Test) && element.Children.IsEmpty())
                elementIds.Add(element.Id.ToPersistent());
              break;
          }
        }
      }

      // The set is copied to a list, so the result does not expose the set itself.
      return elementIds.ToList();
    }

    private IUnitTestElement TryGetAncestorElementCorrespondingToTestCase(IUnitTestElement element)
    {
      for (;
        element != null;
        element = element.Parent)
      {
        if (myTestCaseMap.TestCase(element) != null)
          return element;
      }

      return null;
    }
  }


}
