/*
 * A trie of path segments, split on the directory separator, where each node counts how many added
 * paths pass through it. Add walks or extends the branch for one path and increments every node on
 * it, the root included. GetPath rebuilds a node's path from its ancestors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.PathMapping
{
  internal class HitCountingFileTrie
  {
    private readonly char myDelimiter = FileSystemDefinition.DirectorySeparatorChar;

    public HitCountingFileTrie()
    {
      Root = new TrieNode(null, null);
    }

    public TrieNode Root { get; private set; }

    private string[] Split(string source)
    {
      return source.Split(new[] {myDelimiter}).ToArray();
    }

    public void Add(string path)
    {
      var pieces = Split(path);
      var current = Root;
      Root.Hits++;
      foreach (var piece in pieces)
      {
        // Segments match case-insensitively, so the first spelling added becomes the node's Value;
        // adding the same path twice counts it twice.
        var child = current.Children.FirstOrDefault(node => node.Value.Equals(piece, StringComparison.OrdinalIgnoreCase));
        if (child == null)
        {
          child = new TrieNode(current, piece);
          current.Children.Add(child);
        }

        child.Hits++;
        current = child;
      }
    }

    public class TrieNode
    {
      public TrieNode(TrieNode parent, string value)
      {
        Children = new List<TrieNode>();
        Parent = parent;
        Value = value;
      }

      public IList<TrieNode> Children { get; private set; }

      public TrieNode Parent { get; set; }

      public string Value { get; private set; }

      public int Hits { get; set; }

      public override string ToString()
      {
        return Value;
      }

      public string GetPath()
      {
        var builder = new StringBuilder(Value);
        // The root has a null Value, which ends the walk so it adds no segment: a node a under C:
        // yields C:\a when the separator is a backslash.
        for (var node = Parent; node != null && node.Value != null; node = node.Parent)
          builder.Insert(0, node.Value + FileSystemDefinition.DirectorySeparatorChar);
        return builder.ToString();
      }
    }
  }
}
