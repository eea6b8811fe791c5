/*
 * Disposable, lifetime-bound lookup from statement ids to coverage details, with a signal raised
 * when details change. It is keyed by the same StatementId type that statement text ranges expose.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  public interface IStatementsCoverageDetailsCollection : IDisposable
  {
    Lifetime Lifetime { get; }
    
    IStatementCoverageDetails GetCoverageDetails(StatementId statementId);
    
    ISignal<CoverageDetailsChangedEventArgs> CoverageDetailsChanged { get; }
  }
}
