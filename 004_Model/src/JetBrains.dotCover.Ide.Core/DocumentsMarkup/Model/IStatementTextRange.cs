/*
 * Span of one statement in a document, with its identifier, a validity flag and optional nested
 * statements.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  public interface IStatementTextRange
  {
    TextRange TextRange { get; }
    [NotNull]
    StatementId StatementId { get; }
    bool IsValid { get; }
    /// <summary>
    /// Annotated as nullable, so callers must check for null before enumerating nested statements.
    /// </summary>
    [CanBeNull]
    IEnumerable<IStatementTextRange> NestedStatements { get; }
  }
}
