// The stand-in IDE shell's console, `doc` command: what the user does with a file of the open solution in Rider's editor; and
// `rd markup|tooltip|tests`: what the front end shows and asks of the coverage markup of an open file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.ReSharper.Host.Features.Documents;
using JetBrains.Platform.RdFramework.Impl;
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
          // the front end tells the plug-in's model that the user saved
          ((IRdFireable) RdFind("DotCoverModel.IdeActionsNotifier.SaveActionPerformed")).Fire(JetBrains.Platform.RdFramework.RdVoid.Instance);
          return "";
        case "close" when words.Count == 3:
          editor.Close(document);
          return "";
        case "text" when words.Count == 3:
          return document.Text;
        case "markup" when words.Count == 3 && words[0] == "rd":
          // the highlighters that the front end is sent: coverage markers in the gutter and line backgrounds, with their lines
          var adapter = Markup(document);
          return string.Join(Environment.NewLine, adapter.Models.Values.OrderBy(model => adapter.RangeOf(model.Id).StartOffset).ThenBy(model => model.Id).Select(model =>
              "#" + model.Id + " lines " + LineOf(document, adapter.RangeOf(model.Id).StartOffset) + "-" + LineOf(document, adapter.RangeOf(model.Id).EndOffset) + " " + model.AttributeId +
              (model.GetType().GetProperty("Shape") is var shape && shape != null ? " " + shape.GetValue(model) : "") +
              (model.GetType().GetProperty("Faded")?.GetValue(model) is true ? " faded" : "")));
        case "tooltip" when words.Count == 4 && words[0] == "rd":
          // the front end's request for the tooltip of the marker on a line
          return Format(MarkupCall(document, "DOT_COVER_TOOLTIP_PROVIDER_KEY", "GetTooltip", MarkerAt(document, words[3])));
        case "tests" when words.Count == 4 && words[0] == "rd":
          // the front end's request for the tests that cover the statements of the marker on a line
          return Format(MarkupCall(document, "DOT_COVER_COVERING_TESTS_PROVIDER_KEY", "GetCoveringTests", MarkerAt(document, words[3]), 0));
        default:
          throw new ArgumentException("Unknown command: " + string.Join(" ", words));
      }
    }

    private RiderMarkupModelAdapter Markup(IDocument document) => Solution.GetComponent<RiderMarkupHost>().GetAdapter(document);

    private static int LineOf(IDocument document, int offset) => ((Document) document).Text.Substring(0, offset).Count(c => c == '\n') + 1;

    /// <summary>The id of the marker in the gutter (a model with a shape) that starts on a 1-based line.</summary>
    private long MarkerAt(IDocument document, string line)
    {
      var adapter = Markup(document);
      return adapter.Models.Values.FirstOrDefault(model => model.GetType().GetProperty("Shape") != null &&
        LineOf(document, adapter.RangeOf(model.Id).StartOffset) == int.Parse(line))?.Id ?? throw new ArgumentException("No marker on line " + line);
    }

    /// <summary>A call of an endpoint of the extension that the plug-in made for a document's markup under a key.</summary>
    private object MarkupCall(IDocument document, string key, string endpoint, params object[] request)
    {
      var extension = Markup(document).GetExtension(key) ?? throw new ArgumentException("No " + key + " in the markup of " + document.Moniker);
      var callable = (IRdCallable) extension.GetType().GetProperty(endpoint).GetValue(extension);
      return callable.Call(request.Length == 1 ? request[0] : Activator.CreateInstance(callable.RequestType, request));
    }
  }
}
