/*
 * Describes a coverage change by the statements, methods and text range it touched, and each part
 * may be absent. Empty carries no statements, no methods and no range. The constructor stores the
 * given values as they are, without checking them.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface
{
  public class CoverageChangedEventArgs : EventArgs
  {
    public static CoverageChangedEventArgs Empty = new CoverageChangedEventArgs(null, null, null);

    [CanBeNull]
    public IReadOnlySet<StatementId> ChangedStatements { get; }

    [CanBeNull]
    public IReadOnlySet<CoverageNodeId> ChangedMethods { get; }

    public TextRange? ChangedRange { get; }

    public CoverageChangedEventArgs([CanBeNull] IReadOnlySet<StatementId> changedStatements,
      [CanBeNull] IReadOnlySet<CoverageNodeId> changedMethods, TextRange? changedRange)
    {
      ChangedStatements = changedStatements;
      ChangedRange = changedRange;
      ChangedMethods = changedMethods;
    }
  }
}
