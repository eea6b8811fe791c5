/*
 * Holds one statement's text range, id, validity flag and optional nested statements, with
 * mutators the range updater calls while an edit is applied. `Shift` and `Invalidate` propagate
 * down the nested tree, while `ExtendRight` and `ExtendLeft` change only this range. Equality is
 * by value and compares nested lists element by element.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
  public class StatementTextRange : IStatementTextRange
  {
    public StatementTextRange(TextRange textRange,
                              StatementId statementId,
                              bool isValid,
                              [CanBeNull] IList<StatementTextRange> nestedStatements)
    {
      TextRange = textRange;
      StatementId = statementId;
      IsValid = isValid;
      NestedStatements = nestedStatements;
    }

    public TextRange TextRange { get; private set; }
    public StatementId StatementId { get; }
    public bool IsValid { get; private set; }

    [CanBeNull]
    public IList<StatementTextRange> NestedStatements { get; }

    /// <summary>
    /// The nested list is exposed through the interface as a sequence, which `Traverse` walks; null
    /// stays null.
    /// </summary>
    IEnumerable<IStatementTextRange> IStatementTextRange.NestedStatements => NestedStatements;

    /// <summary>
    /// Only this statement's end moves. Nested ranges keep their offsets, because the updater
    /// adjusts them by recursing into the nested list.
    /// </summary>
    public void ExtendRight(int delta) => TextRange = TextRange.ExtendRight(delta);

    public void ExtendLeft(int delta) => TextRange = TextRange.ExtendLeft(delta);

    public void Shift(int delta)
    {
      TextRange = TextRange.Shift(delta);
      // A null or empty nested list ends the recursion.
      if (NestedStatements.IsNullOrEmpty())
        return;
      foreach (var statement in NestedStatements)
        statement.Shift(delta);
    }

    public void Invalidate()
    {
      IsValid = false;
      if (NestedStatements.IsNullOrEmpty())
        return;
      foreach (var statement in NestedStatements)
        statement.Invalidate();
    }

    /// <summary>
    /// Two null nested lists are equal, but a null list and a non-null list, even an empty one, are
    /// not.
    /// </summary>
    protected bool Equals(StatementTextRange other) =>
      TextRange.Equals(other.TextRange) && StatementId.Equals(other.StatementId) && IsValid.Equals(other.IsValid)
      && ((NestedStatements == null && other.NestedStatements == null)
          || (NestedStatements != null && other.NestedStatements != null
              && NestedStatements.SequenceEqual(other.NestedStatements)));

    public override bool Equals(object obj)
    {
      if (obj == null)
      {
        return false;
      }

      if (ReferenceEquals(this, obj))
      {
        return true;
      }

      // The exact runtime types must match, so a subclass instance never equals a base instance.
      return obj.GetType() == GetType() && Equals((StatementTextRange) obj);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        var hashCode = TextRange.GetHashCode();
        hashCode = (hashCode * 397) ^ StatementId.GetHashCode();
        hashCode = (hashCode * 397) ^ IsValid.GetHashCode();
        // A null nested list contributes 0 to the hash, and a non-null one is hashed by its
        // elements.
        hashCode = (hashCode * 397) ^ (NestedStatements != null ? ArrayUtil.GetHashCode(NestedStatements) : 0);
        return hashCode;
      }
    }

    public override string ToString()
    {
      // Nested statements are rendered recursively through their own `ToString`.
      var nested = NestedStatements.IsNullOrEmpty() ? "" : NestedStatements.Select(s => s.ToString()).Join("");
      return $"({TextRange}, Id: {StatementId}, IsValid: {IsValid}, Nested: {nested})";
    }
  }
}
