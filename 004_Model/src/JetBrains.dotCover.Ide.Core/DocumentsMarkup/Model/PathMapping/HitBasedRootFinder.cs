/*
 * Guesses a common source root from file paths by loading them into a hit-counting trie and
 * following the most-hit branch. Null, empty or widely scattered input gives null.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.PathMapping
{
  public static class HitBasedRootFinder
  {
    private const double DefaultBranchingCoeff = 0.98;

    public static string FindRoot(IEnumerable<string> allFiles, double branchingCoeff = DefaultBranchingCoeff)
    {
      if (allFiles == null)
        return null;

      var trie = new HitCountingFileTrie();
      foreach (var file in allFiles.WhereNotNull())
        trie.Add(FileSystemPathParser.Normalize(file, false));

      var root = FindRoot(trie.Root, branchingCoeff);
      if (root == null || ReferenceEquals(root, trie.Root))
        return null;

      return root.GetPath();
    }

    private static HitCountingFileTrie.TrieNode FindRoot(HitCountingFileTrie.TrieNode node, double branchingCoeff)
    {
      var parentHits = node.Hits;
      while (node != null)
      {
        // Hits are measured against the root's total, not the direct parent's. With 100 files and
        // 99 under one folder, 0.99 passes the default 0.98 and the walk continues. Falling below
        // the share, or reaching a leaf, returns the last node that passed.
        if ((double)node.Hits/parentHits < branchingCoeff || node.Children.Count == 0)
        {
          node = node.Parent;
          break;
        }

        node = node.Children.OrderBy(n => -n.Hits).FirstOrDefault();
      }

      return node;
    }
  }
}
