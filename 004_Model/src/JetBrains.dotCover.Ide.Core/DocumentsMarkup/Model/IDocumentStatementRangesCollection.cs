/*
 * Disposable, lifetime-bound set of statement text ranges for one document, tagged with the
 * document checksum it was built against. Callers can query the ranges that overlap a text range
 * or take all of them, read under the exposed lock, and subscribe to change notifications.
 */
using System;
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  public interface IDocumentStatementRangesCollection : IDisposable
  {
    Lifetime Lifetime { get; }

    ISync ReadLock { get; }
    
    DocumentChecksum DocumentChecksum { get; }
    
    IEnumerable<IStatementTextRange> GetStatementRangesOver(TextRange textRange);
    IEnumerable<IStatementTextRange> GetAllStatementRanges();
    
    ISignal<StatementRangesChangedEventArgs> StatementRangesChanged { get; }
  }
}
