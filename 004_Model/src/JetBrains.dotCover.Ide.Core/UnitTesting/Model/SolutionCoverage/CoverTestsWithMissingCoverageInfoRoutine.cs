/*
 * Re-runs, under the coverage host, those tests of a unit-test session for which the
 * missing-coverage tracker reports no coverage info. Execute combines the session's own criterion
 * with a private criterion that asks the tracker about each element, then starts the run in that
 * same session. The work goes through the threading service's ExecuteOrQueue rather than running
 * inline.
 */
using System.Collections.Generic;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.BindableLinq.Dependencies;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Criteria;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class CoverTestsWithMissingCoverageInfoRoutine : ICoverTestsWithMissingCoverageInfoRoutine
  {
    private readonly ISolutionCoverageMissingCoverageInfoTracker myMissingCoverageInfoTracker;
    private readonly IUnitTestingFacade myUnitTestingFacade;
    private readonly IThreading myThreading;
    private readonly IHostProvider myCoverHostProvider;

    public CoverTestsWithMissingCoverageInfoRoutine(ISolutionCoverageMissingCoverageInfoTracker missingCoverageInfoTracker, IUnitTestingFacade unitTestingFacade, IThreading threading)
    {
      myMissingCoverageInfoTracker = missingCoverageInfoTracker;
      myUnitTestingFacade = unitTestingFacade;
      myThreading = threading;
      // The coverage host provider is looked up once, through the static UnitTestHost instance
      // rather than an injected one, and is reused for every Execute call.
      myCoverHostProvider = UnitTestHost.Instance.GetProvider(CoverageHostProviderConstants.ProviderId);
    }

    public void Execute(IUnitTestSession session)
    {
      myThreading.ExecuteOrQueue("CoverTestsWithMissingCoverageInfoRoutine.Execute", () =>
                                 {
                                   // The And keeps the run inside the session's current set: a
                                   // test that is missing coverage info but falls outside the
                                   // session criterion is not run.
                                   var testsToCoverCriterion = session.Criterion.Value.And(new TestsWithMissingCoverageInfoCriterion(session, myMissingCoverageInfoTracker));
                                   myUnitTestingFacade.Run(testsToCoverCriterion).Using(myCoverHostProvider).In.Session(session);      
                                 });
    }
    
    private class TestsWithMissingCoverageInfoCriterion : IUnitTestElementCriterion
    {
      private readonly IUnitTestSession mySession;
      private readonly ISolutionCoverageMissingCoverageInfoTracker myMissingCoverageInfoTracker;

      public TestsWithMissingCoverageInfoCriterion(IUnitTestSession session, ISolutionCoverageMissingCoverageInfoTracker missingCoverageInfoTracker)
      {
        mySession = session;
        myMissingCoverageInfoTracker = missingCoverageInfoTracker;
      }

      /// <summary>
      /// No dependency definitions are declared; matching depends only on the tracker's answer for
      /// this session.
      /// </summary>
      public IEnumerable<IDependencyDefinition> Dependencies => EmptyList<IDependencyDefinition>.Instance;

      public bool Matches(IUnitTestElement element)
      {
        return myMissingCoverageInfoTracker.TestCoverageInfoIsMissing(mySession, element);
      }
    }
  }


}
