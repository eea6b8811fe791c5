/*
 * Defines three continuous-testing modes with ids 1, 2 and 3 and display names, built through the
 * unit-test framework's mode factory.
 */
using JetBrains.ReSharper.UnitTestFramework.ContinuousTesting;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
    public static class DotCoverContinuousTestingModes
    {
        public static ContinuousTestingMode RunAll = ContinuousTestingMode.CreateContinuousTestingMode(1, "Run All Tests");
        public static ContinuousTestingMode RunNewAndOutdated = ContinuousTestingMode.CreateContinuousTestingMode(2, "Run New and Outdated Tests");
        public static ContinuousTestingMode CoverNewAndOutdated = ContinuousTestingMode.CreateContinuousTestingMode(3, "Cover New and Outdated Tests");
    }
}
