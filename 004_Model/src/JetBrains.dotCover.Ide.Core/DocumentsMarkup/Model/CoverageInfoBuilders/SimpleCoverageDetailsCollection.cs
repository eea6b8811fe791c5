/*
 * Answers per-statement coverage queries from a fixed snapshot of method coverage, built once from
 * the given sequence and keyed by method node id. GetCoverageDetails looks up the statement's
 * method and asks its StatementsCoverageInfo about the statement index, returning one of the two
 * shared SimpleCoverageDetails instances. The collection owns a lifetime that Dispose terminates,
 * and CoverageDetailsChanged is bound to it. Nothing here fires that signal, and the dictionary is
 * never changed after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders
{
  internal class SimpleCoverageDetailsCollection : IStatementsCoverageDetailsCollection, IDisposable
  {
    private readonly LifetimeDefinition myLifetimeDefinition;
    private readonly IDictionary<CoverageNodeId, StatementsCoverageInfo> myMethodsCoverageInfoDictionary;

    public SimpleCoverageDetailsCollection(IEnumerable<MethodCoverageInfo> methodsCoverageInfo)
    {
      myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Definition);
      // ToDictionary throws if two entries share a MethodNodeId, so the input must hold each
      // method at most once.
      myMethodsCoverageInfoDictionary = methodsCoverageInfo.ToDictionary(info => info.MethodNodeId,
        info => info.StatementsCoverageInfo);

      CoverageDetailsChanged =
        new Signal<CoverageDetailsChangedEventArgs>(myLifetimeDefinition.Lifetime,
          "SimpleCoverageDetailsCollection.CoverageDetailsChanged").EnsureReadonly(myLifetimeDefinition.Lifetime,
            new StandardPreconditions.ReadonlyToken("SimpleCoverageDetailsCollection.ReadonlyToken"));
    }

    public void Dispose()
    {
      myLifetimeDefinition.Terminate();
    }

    public Lifetime Lifetime
    {
      get
      {
        return myLifetimeDefinition.Lifetime;
      }
    }

    public IStatementCoverageDetails GetCoverageDetails(StatementId statementId)
    {
      if (statementId.IsSynthetic())
        return SimpleCoverageDetails.Uncovered;

      lock (myMethodsCoverageInfoDictionary)
      {
        StatementsCoverageInfo statementCoverageInfo;

        var covered = false;
        // A method missing from the snapshot leaves covered false, so its statements read as
        // uncovered rather than failing.
        if (myMethodsCoverageInfoDictionary.TryGetValue(statementId.MethodNodeId, out statementCoverageInfo))
          covered = statementCoverageInfo.StatementIsCovered(statementId.StatementIndex);
        return covered ? SimpleCoverageDetails.Covered : SimpleCoverageDetails.Uncovered;
      }
    }

    public ISignal<CoverageDetailsChangedEventArgs> CoverageDetailsChanged { get; }
  }
}
