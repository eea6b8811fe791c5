/*
 * Holds icon identifiers, one per nested sealed class, each in a static readonly field named Id.
 * Each IconId is created once per class from a string key prefixed UnitTestingCoverage, and every
 * caller then shares that same instance.
 */
using JetBrains.UI.Icons;

namespace JetBrains.dotCover.Ide.Core.Resources
{
  public static class UnitTestingCoverageThemedIcons
  {
    public sealed class Cover
    {
      public static readonly IconId Id = new IconId("UnitTestingCoverage.Cover");
    }

    public sealed class CoverAll
    {
      public static readonly IconId Id = new IconId("UnitTestingCoverage.CoverAll");
    }

    public sealed class ContinuousTestingModeRunAll
    {
      public static readonly IconId Id = new IconId("UnitTestingCoverage.ContinuousTestingModeRunAll");
    }

    public sealed class ContinuousTestingModeRunOutdated
    {
      public static readonly IconId Id = new IconId("UnitTestingCoverage.ContinuousTestingModeRunOutdated");
    }

    public sealed class ContinuousTestingModeCover
    {
      public static readonly IconId Id = new IconId("UnitTestingCoverage.ContinuousTestingModeCover");
    }
  }
}
