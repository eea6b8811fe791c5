/*
 * Disposable per-document coverage view: a query returns text ranges, each paired with its
 * statement coverage info, inside a given range, and a signal reports coverage changes.
 */
using System;
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface
{
  public interface IDocumentCoverageMarkup : IDisposable
  {
    IEnumerable<Pair<TextRange, StatementCoverageInfo>> GetCoverageOver(TextRange textRange);

    ISignal<CoverageChangedEventArgs> CoverageChanged { get; }
  }
}
