/*
 * Keeps a sorted list of statement text ranges in step with one text edit, in which the old text
 * `changedTextRange` is replaced by `newRangeLength` characters. Statements after the edit move by
 * the length difference. A statement that contains the edit grows or shrinks, and its nested list
 * goes through the same method. Statements the edit overlaps are merged into one, and an edit that
 * touches no statement becomes a new synthetic statement. Adjacent synthetic statements are then
 * glued together, and every statement that may have changed is added to `affectedStatements`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  internal static class StatementRangesUpdater
  {
    /// <summary>
    /// `getNextSyntheticStatementIndex` is called only when a new synthetic statement id is needed.
    /// `newTextIsEmpty` marks a pure deletion.
    /// </summary>
    public static void UpdateStatementRangesList(IList<StatementTextRange> sortedStatementRangesList,
      TextRange changedTextRange, int newRangeLength, bool newTextIsEmpty, Func<int> getNextSyntheticStatementIndex,
      ISet<StatementId> affectedStatements)
    {
      // For example, replacing `[15,35)` with 2 characters gives `delta` = 2 - 20 = -18.
      var delta = newRangeLength - changedTextRange.Length;
      var binarySearchResultForStart = FindRange(sortedStatementRangesList, changedTextRange.StartOffset);
      var startInd = binarySearchResultForStart.NearestIndexNotBelowTargetOrCount;

      // The changed range is after last statement, so it must be added as a synthetic statement
      if (startInd == sortedStatementRangesList.Count)
      {
        if (!newTextIsEmpty)
        {
          var newId = new StatementId(null, getNextSyntheticStatementIndex());
          // The new statement covers exactly the inserted text: inserting 5 characters at offset
          // 100 gives `[100,105)`.
          var rangeForNewStatement =
            new TextRange(changedTextRange.StartOffset, changedTextRange.EndOffset + delta);
          var newRange = new StatementTextRange(rangeForNewStatement, newId, false, null);
          if (sortedStatementRangesList.Count > 0)
          {
            // The former last statement and all its nested statements are reported because the new
            // statement now borders it and may be merged into it.
            sortedStatementRangesList.Last().Traverse((range, _) => affectedStatements.Add(range.StatementId));
          }

          sortedStatementRangesList.Add(newRange);
          // `Count - 2` is the former last statement, and it is merged with the new one only if
          // both are synthetic.
          TryStickSyntheticRanges(sortedStatementRangesList, sortedStatementRangesList.Count - 2, affectedStatements);
        }

        return;
      }

      var binarySearchResultForEnd = FindRange(sortedStatementRangesList, changedTextRange.EndOffset);
      // `endIndFound` is the last statement that, by the `FindRange` comparator, starts before the
      // edit's end, or -1. `startInd <= endIndFound` means at least one statement overlaps the
      // edited text.
      var endIndFound = binarySearchResultForEnd.NearestIndexNotAboveTargetOrMinus1;
      var wasRemoved = startInd <= endIndFound;

      // Shifting trailing ranges
      for (var i = endIndFound + 1; i < sortedStatementRangesList.Count; i++)
      {
        // Statements after the edit keep their length and move by `delta`, together with their
        // nested statements. The overlapped statements are handled below.
        sortedStatementRangesList[i].Shift(delta);
      }

      if (newTextIsEmpty)
      {
        // A deletion in the gap between statements changes no statement, but both neighbours are
        // reported.
        if (!wasRemoved)
        {
          sortedStatementRangesList[startInd].Traverse((range, _) => affectedStatements.Add(range.StatementId));
          if (endIndFound >= 0)
            sortedStatementRangesList[endIndFound].Traverse((range, _) => affectedStatements.Add(range.StatementId));
          return;
        }

        // The removed text covers whole statements, so they are dropped
        if (changedTextRange.StartOffset <= sortedStatementRangesList[startInd].TextRange.StartOffset &&
            changedTextRange.EndOffset >= sortedStatementRangesList[endIndFound].TextRange.EndOffset)
        {
          RemoveRanges(sortedStatementRangesList, startInd, endIndFound, affectedStatements);
          // The removal makes `startInd - 1` and the statement now at `startInd` adjacent, so they
          // are merged if both are synthetic.
          TryStickSyntheticRanges(sortedStatementRangesList, startInd - 1, affectedStatements);
          return;
        }
      }

      // The changed range is entirely inside a statement.
      // Only the corresponding statement is affected, and no statements to join.
      if (startInd == endIndFound)
      {
        if (sortedStatementRangesList[startInd].TextRange.StartOffset <= changedTextRange.StartOffset &&
            sortedStatementRangesList[startInd].TextRange.EndOffset >= changedTextRange.EndOffset)
        {
          // Only the outer range grows by `delta` here. The recursive call below adjusts the
          // nested ranges, using the same unshifted edit coordinates.
          sortedStatementRangesList[startInd].ExtendRight(delta);
          sortedStatementRangesList[startInd].Invalidate();
          affectedStatements.Add(sortedStatementRangesList[startInd].StatementId);

          if (!sortedStatementRangesList[startInd].NestedStatements.IsNullOrEmpty())
            UpdateStatementRangesList(sortedStatementRangesList[startInd].NestedStatements, changedTextRange,
              newRangeLength, newTextIsEmpty, getNextSyntheticStatementIndex, affectedStatements);
          return;
        }
      }

      StatementTextRange newStatementRange;
      if (!wasRemoved)
      {
        // No statement overlaps the edit, so the new text becomes its own synthetic statement
        // between its neighbours.
        var rangeForNewStatement =
          new TextRange(changedTextRange.StartOffset, changedTextRange.EndOffset + delta);
        newStatementRange = new StatementTextRange(rangeForNewStatement,
          new StatementId(null, getNextSyntheticStatementIndex()),
          false, null);

        sortedStatementRangesList[startInd].Traverse((range, _) => affectedStatements.Add(range.StatementId));
        if (endIndFound >= 0)
          sortedStatementRangesList[endIndFound].Traverse((range, _) => affectedStatements.Add(range.StatementId));
      }
      else
      {
        // The merged statement keeps the first overlapped statement's id when the edit starts at
        // or inside it. Otherwise the merged text begins with new text and gets a synthetic id.
        var newId = changedTextRange.StartOffset >= sortedStatementRangesList[startInd].TextRange.StartOffset
          ? sortedStatementRangesList[startInd].StatementId
          : new StatementId(null, getNextSyntheticStatementIndex());
        // Statements `[10,20)` and `[30,40)` with edit `[15,35)` and `delta` -18 give
        // `[min(15,10), max(35,40) - 18)` = `[10,22)`: 5 kept characters, 2 new ones, and 5
        // trailing ones.
        var resultTextRange = new TextRange(
          Math.Min(changedTextRange.StartOffset, sortedStatementRangesList[startInd].TextRange.StartOffset),
          Math.Max(changedTextRange.EndOffset, sortedStatementRangesList[endIndFound].TextRange.EndOffset) + delta);
        newStatementRange = new StatementTextRange(resultTextRange, newId, false, null);
        RemoveRanges(sortedStatementRangesList, startInd, endIndFound, affectedStatements);
      }

      sortedStatementRangesList.Insert(startInd, newStatementRange);
      // If the new range merged into its predecessor, it now sits at `startInd - 1`, so that index
      // is tried against the following statement.
      var wasStuck = TryStickSyntheticRanges(sortedStatementRangesList, startInd - 1, affectedStatements);
      TryStickSyntheticRanges(sortedStatementRangesList, wasStuck ? startInd - 1 : startInd, affectedStatements);
    }

    /// <summary>
    /// The comparator gives -1 for statements ending at or before `position`, 0 for those strictly
    /// containing it, and 1 for those starting at or after it. For `[10,20)`, positions 20, 15 and
    /// 10 give -1, 0 and 1.
    /// </summary>
    private static BinarySearchResult<StatementTextRange> FindRange(
      IList<StatementTextRange> sortedStatementRangesList, int position)
    {
      return sortedStatementRangesList.BinarySearchEx(statementRange =>
      {
        if (statementRange.TextRange.EndOffset <= position)
        {
          return -1;
        }

        if (statementRange.TextRange.StartOffset < position)
        {
          return 0;
        }

        return 1;
      });
    }

    private static void RemoveRanges(IList<StatementTextRange> sortedStatementRangesList, int @from, int to,
      ICollection<StatementId> affectedStatements)
    {
      // The loop walks backwards so `RemoveAt` does not shift the indices still to be removed.
      // Each removed statement and all its nested ones are reported.
      for (var i = to; i >= @from; i--)
      {
        sortedStatementRangesList[i].Traverse((range, level) => { affectedStatements.Add(range.StatementId); });

        sortedStatementRangesList.RemoveAt(i);
      }
    }

    private static bool TryStickSyntheticRanges(IList<StatementTextRange> sortedStatementRangesList, int stickPoint,
      ICollection<StatementId> affectedStatements)
    {
      // Nothing changes when `stickPoint` has no successor, for example -1 when the edit is at
      // index 0.
      if (stickPoint < 0 || stickPoint >= sortedStatementRangesList.Count - 1)
        return false;

      if (!sortedStatementRangesList[stickPoint].StatementId.IsSynthetic()
          || !sortedStatementRangesList[stickPoint + 1].StatementId.IsSynthetic())
      {
        return false;
      }

      affectedStatements.Add(sortedStatementRangesList[stickPoint].StatementId);
      affectedStatements.Add(sortedStatementRangesList[stickPoint + 1].StatementId);
      // The first range is extended to the second's end, absorbing any gap: `[5,10)` and `[12,20)`
      // become `[5,20)`.
      sortedStatementRangesList[stickPoint].ExtendRight(
        sortedStatementRangesList[stickPoint + 1].TextRange.EndOffset -
        sortedStatementRangesList[stickPoint].TextRange.EndOffset);
      sortedStatementRangesList.RemoveAt(stickPoint + 1);
      return true;
    }
  }
}
