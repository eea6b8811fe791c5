/*
 * Event arguments that name which statements' text ranges changed, or which methods' coverage
 * details changed. For statement ranges, a null set stands for every statement, as in
 * AllStatementsChanged.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  public class StatementRangesChangedEventArgs : System.EventArgs
  {
    [CanBeNull]
    [ItemNotNull]
    public IReadOnlySet<StatementId> ChangedStatements { get; }

    public StatementRangesChangedEventArgs([CanBeNull][ItemNotNull] IReadOnlySet<StatementId> changedStatements)
    {
      ChangedStatements = changedStatements;
    }

    /// <summary>
    /// Shared instance whose null set tells subscribers that every statement's range changed.
    /// </summary>
    public static StatementRangesChangedEventArgs AllStatementsChanged =
      new StatementRangesChangedEventArgs(null);
  }

  /// <summary>
  /// Carries the methods whose coverage details changed, as reported through
  /// DocumentCoverageMarkup's CoverageChanged.
  /// </summary>
  public class CoverageDetailsChangedEventArgs
  {
    [CanBeNull]
    [ItemNotNull]
    public IReadOnlySet<CoverageNodeId> ChangedMethods { get; }

    public CoverageDetailsChangedEventArgs([CanBeNull][ItemNotNull] IReadOnlySet<CoverageNodeId> changedMethods)
    {
      ChangedMethods = changedMethods;
    }
  }
}
