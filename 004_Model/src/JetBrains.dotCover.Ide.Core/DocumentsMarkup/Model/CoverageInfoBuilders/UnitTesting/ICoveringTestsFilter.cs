/*
 * Contract for deciding whether a unit test element matches, with signals that deliver whole
 * batches of matching tests as they are added or removed.
 */
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.ReSharper.UnitTestFramework;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.UnitTesting
{
  internal interface ICoveringTestsFilter
  {
    bool TestMatches(IUnitTestElement test);
    
    ISignal<IEnumerable<IUnitTestElement>> MatchingTestsAdded { get; }
    ISignal<IEnumerable<IUnitTestElement>> MatchingTestsRemoved { get; }
  }
}
