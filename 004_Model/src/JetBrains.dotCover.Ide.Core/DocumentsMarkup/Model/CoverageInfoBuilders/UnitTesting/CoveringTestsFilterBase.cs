/*
 * Base for filters that pick covering tests. The constructor creates an added signal and a removed
 * signal, each carrying a batch of unit test elements and each bound to the given lifetime.
 * Subclasses supply the rule that decides whether a single test matches.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.UnitTesting
{
  internal abstract class CoveringTestsFilterBase : ICoveringTestsFilter
  {
    protected CoveringTestsFilterBase([NotNull] Lifetime lifetime)
    {
      MatchingTestsAdded = new Signal<IEnumerable<IUnitTestElement>>(lifetime, "CoveringTestsFilterBase.MatchingTestsAdded");
      MatchingTestsRemoved = new Signal<IEnumerable<IUnitTestElement>>(lifetime, "CoveringTestsFilterBase.MatchingTestsRemoved");
    }

    public ISignal<IEnumerable<IUnitTestElement>> MatchingTestsAdded { get; private set; }

    public ISignal<IEnumerable<IUnitTestElement>> MatchingTestsRemoved { get; private set; }

    public abstract bool TestMatches([NotNull] IUnitTestElement test);
  }
}
