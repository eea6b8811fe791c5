// The stand-in IDE shell's console, `doc` command: what the user does with a file of the open solution in Rider's editor.
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.ReSharper.Host.Features.Documents;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace IdeShell
{
  public partial class ShellConsole
  {
    /// <summary><c>doc open|type|replace|save|close|text &lt;file&gt; ...</c> on a file of the open solution, relative to the script's folder.</summary>
    private string Doc(List<string> words)
    {
      var file = words[2];
      var path = FileSystemPath.Parse(Path.Combine(BaseFolder, file));
      var editor = Solution.GetComponent<EditorDocuments>();
      if (words[1] == "open" && words.Count == 3)
      {
        editor.Open(path);
        return "";
      }
      var document = (Document) (editor.TryGetOpen(path) ?? throw new ArgumentException(file + " is not open"));
      switch (words[1])
      {
        case "type" when words.Count == 6:
          // at a 1-based line and column
          var line = (Int32<DocLine>) (int.Parse(words[3]) - 1);
          var column = int.Parse(words[4]) - 1;
          if ((int) line < 0 || line >= document.GetLineCount()) throw new ArgumentException("No line " + words[3] + " in " + file);
          if (column < 0 || column > document.GetLineText(line).Length) throw new ArgumentException("No column " + words[4] + " on line " + words[3] + " of " + file);
          document.InsertText(document.GetLineStartOffset(line) + column, words[5]);
          return "";
        case "replace" when words.Count == 5:
          var index = document.Text.IndexOf(words[3], StringComparison.Ordinal);
          if (index < 0) throw new ArgumentException("No '" + words[3] + "' in " + file);
          document.ReplaceText(new TextRange(index, index + words[3].Length), words[4]);
          return "";
        case "save" when words.Count == 3:
          Solution.GetComponent<DocumentManagerOperations>().SaveDocument(document);
          return "";
        case "close" when words.Count == 3:
          editor.Close(document);
          return "";
        case "text" when words.Count == 3:
          return document.Text;
        default:
          throw new ArgumentException("Unknown command: " + string.Join(" ", words));
      }
    }
  }
}
