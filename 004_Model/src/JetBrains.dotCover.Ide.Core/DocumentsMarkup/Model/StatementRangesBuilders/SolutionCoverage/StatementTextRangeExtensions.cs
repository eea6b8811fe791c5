/*
 * Walks a statement range and its nested ranges depth-first, parent before children, and calls the
 * handler with each range and its depth, 0 for the root.
 */
using System;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  internal static class StatementTextRangeExtensions
  {
    public static void Traverse(this IStatementTextRange range, Action<IStatementTextRange, int> handleWithLevel)
    {
      TraverseRec(range, 0, handleWithLevel);
    }

    private static void TraverseRec(IStatementTextRange range, int level,
      Action<IStatementTextRange, int> handleWithLevel)
    {
      handleWithLevel(range, level);
      // A null nested list ends the branch, and an empty one yields no children.
      if (range.NestedStatements==null)
      {
        return;
      }
      foreach (var childRange in range.NestedStatements)
      {
        TraverseRec(childRange, level + 1, handleWithLevel);
      }
    }
  }
}
