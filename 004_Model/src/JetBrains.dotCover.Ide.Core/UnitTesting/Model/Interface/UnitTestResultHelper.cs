/*
 * Decides whether a test counts as dirty. A result marked Outdated is dirty, and so is one whose
 * current status is Unknown, Inconclusive, Aborted, Pending or Running. The element overload looks
 * up the result for the given session and delegates to the result overload.
 */
using JetBrains.Annotations;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface
{
  public static class UnitTestResultHelper
  {
    public static bool IsDirtyTest([NotNull] this IUnitTestElement element,
      [NotNull] IUnitTestSession session,
      [NotNull] IUnitTestResultManager unitTestResultManager)
    {
      return IsDirtyTest(unitTestResultManager.GetResult(element, session));
    }

    public static bool IsDirtyTest([NotNull] UnitTestResult testResult)
    {
      if (testResult.Outdated)
        return true;

      var status = testResult.Status.GetCurrentStatus();
      // Any status not listed here counts as clean.
      return status == UnitTestStatus.Unknown ||
             status == UnitTestStatus.Inconclusive ||
             status == UnitTestStatus.Aborted ||
             status == UnitTestStatus.Pending ||
             status == UnitTestStatus.Running;
    }
  }
}
