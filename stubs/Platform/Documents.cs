// Stand-in for the IDE platform's editor documents (JetBrains.DocumentModel, .DocumentManagers, .Text), Rider's document
// operations and the front end's open editors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Application.changes;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.ProjectModel;
using JetBrains.Text;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.Util.Text;

namespace JetBrains.Util
{
  public class EventArgs<T> : EventArgs
  {
    public EventArgs(T value) { Value = value; }
    public T Value { get; }
  }
}

namespace JetBrains.Util.dataStructures.TypedIntrinsics
{
  /// <summary>An int that counts <typeparamref name="T"/> (document lines), so that it isn't mixed up with offsets.</summary>
  public struct Int32<T> : IComparable<Int32<T>>, IComparable, IEquatable<Int32<T>>
  {
    private readonly int myValue;
    private Int32(int value) { myValue = value; }

    public static readonly Int32<T> O = new Int32<T>(0);

    public Int32<T> Minus1() => new Int32<T>(myValue - 1);

    public static Int32<T> operator ++(Int32<T> value) => new Int32<T>(value.myValue + 1);
    public static bool operator <(Int32<T> a, Int32<T> b) => a.myValue < b.myValue;
    public static bool operator >(Int32<T> a, Int32<T> b) => a.myValue > b.myValue;
    public static bool operator <=(Int32<T> a, Int32<T> b) => a.myValue <= b.myValue;
    public static bool operator >=(Int32<T> a, Int32<T> b) => a.myValue >= b.myValue;
    public static bool operator ==(Int32<T> a, Int32<T> b) => a.myValue == b.myValue;
    public static bool operator !=(Int32<T> a, Int32<T> b) => a.myValue != b.myValue;
    public static explicit operator int(Int32<T> value) => value.myValue;
    public static explicit operator Int32<T>(int value) => new Int32<T>(value);

    public int CompareTo(Int32<T> other) => myValue.CompareTo(other.myValue);
    public int CompareTo(object obj) => CompareTo((Int32<T>) obj);
    public bool Equals(Int32<T> other) => myValue == other.myValue;
    public override bool Equals(object obj) => obj is Int32<T> other && Equals(other);
    public override int GetHashCode() => myValue;
    public override string ToString() => myValue.ToString();
  }
}

namespace JetBrains.Text
{
  public interface IBuffer
  {
    int Length { get; }
    char this[int index] { get; }
    string GetText();
    void CopyTo(int sourceIndex, char[] destination, int destinationIndex, int length);
  }

  public class StringBuffer : IBuffer
  {
    private readonly string myText;
    public StringBuffer(string text) { myText = text ?? throw new ArgumentNullException(nameof(text)); }

    public int Length => myText.Length;
    public char this[int index] => myText[index];
    public string GetText() => myText;
    public void CopyTo(int sourceIndex, char[] destination, int destinationIndex, int length) => myText.CopyTo(sourceIndex, destination, destinationIndex, length);
    public override string ToString() => myText;
  }
}

namespace JetBrains.Util.Text
{
  public enum LineEnding
  {
    LF,
    CRLF,
    CR,
  }

  public static class LineEndings
  {
    internal static string GetPresentation(this LineEnding lineEnding) =>
      lineEnding == LineEnding.CRLF ? "\r\n" : lineEnding == LineEnding.CR ? "\r" : "\n";

    /// <summary>The line ending of the text's first line break; LF when it has none.</summary>
    internal static LineEnding Detect(string text)
    {
      var index = text.IndexOfAny(new[] { '\r', '\n' });
      if (index < 0 || text[index] == '\n') return LineEnding.LF;
      return index + 1 < text.Length && text[index + 1] == '\n' ? LineEnding.CRLF : LineEnding.CR;
    }

    /// <summary>The text with each line break (CRLF, CR or LF) made <paramref name="lineEnding"/>.</summary>
    internal static string UnifyLineSeparators(string text, LineEnding lineEnding) =>
      text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", lineEnding.GetPresentation());

    public static string UnifyLineSeparators(IBuffer buffer, LineEnding lineEnding) => UnifyLineSeparators(buffer.GetText(), lineEnding);
  }
}

namespace JetBrains.DocumentModel
{
  /// <summary>The unit of <see cref="Int32{T}"/> line numbers (0-based).</summary>
  public sealed class DocLine
  {
    private DocLine() { }
  }

  public interface IDocument
  {
    IBuffer Buffer { get; }
    /// <summary>The encoding that the file was read with; its preamble is the file's BOM (none when the file had none).</summary>
    Encoding Encoding { get; }
    /// <summary>The document's file path.</summary>
    string Moniker { get; }
    DocumentRange DocumentRange { get; }
    /// <summary>Raised after each edit, on the main thread.</summary>
    event EventHandler<EventArgs<DocumentChange>> DocumentChanged;
    Int32<DocLine> GetLineCount();
    int GetLineStartOffset(Int32<DocLine> line);
    int GetLineEndOffsetWithLineBreak(Int32<DocLine> line);
    int GetLineEndOffsetNoLineBreak(Int32<DocLine> line);
    string GetLineText(Int32<DocLine> line);
  }

  /// <summary>An edit: the old text at <see cref="OldExtent"/> became <see cref="NewText"/>.</summary>
  public class DocumentChange
  {
    public DocumentChange(IDocument document, TextRange oldExtent, string newText)
    {
      Document = document;
      OldExtent = oldExtent;
      NewText = newText;
    }

    public IDocument Document { get; }
    public TextRange OldExtent { get; }
    public string NewText { get; }
    public int NewLength => NewText.Length;
    public override string ToString() => Document.Moniker + " " + OldExtent + " -> '" + NewText + "'";
  }

  public struct DocumentOffset
  {
    public DocumentOffset(IDocument document, int offset)
    {
      Document = document;
      Offset = offset;
    }

    public IDocument Document { get; }
    public int Offset { get; }
    public override string ToString() => Document?.Moniker + ":" + Offset;
  }

  public struct DocumentRange
  {
    public DocumentRange(IDocument document, TextRange textRange)
    {
      Document = document;
      TextRange = textRange;
    }

    /// <summary>The empty range at <paramref name="offset"/>.</summary>
    public DocumentRange(IDocument document, int offset) : this(document, new TextRange(offset, offset)) { }

    public IDocument Document { get; }
    public TextRange TextRange { get; }

    public bool IsValid() => Document != null && TextRange.StartOffset >= 0;

    public DocumentRange Shift(int delta) => new DocumentRange(Document, new TextRange(TextRange.StartOffset + delta, TextRange.EndOffset + delta));

    public static implicit operator TextRange(DocumentRange range) => range.TextRange;

    public override string ToString() => Document?.Moniker + TextRange;
  }
}

namespace JetBrains.DocumentModel.Impl
{
  /// <summary>A document as Rider holds it: the file's text with LF line breaks, the file's own line ending and encoding kept
  /// for saving. It is edited on the main thread; its manager hears of each edit before and after it.</summary>
  public class Document : IDocument
  {
    private static readonly Encoding[] ourEncodingsWithBom =
      { new UTF32Encoding(false, true), new UTF8Encoding(true), new UnicodeEncoding(false, true), new UnicodeEncoding(true, true) };

    private readonly Action<DocumentChange> myBeforeChange;
    private readonly Action<DocumentChange> myAfterChange;
    private string myText;
    // the line starts of a text (the last one that was asked about, on any thread)
    private Tuple<string, List<int>> myLines;

    internal Document(FileSystemPath path, Action<DocumentChange> beforeChange, Action<DocumentChange> afterChange)
    {
      Moniker = path.FullPath;
      myBeforeChange = beforeChange;
      myAfterChange = afterChange;
      var bytes = File.ReadAllBytes(path.FullPath);
      Encoding = ourEncodingsWithBom.FirstOrDefault(encoding => bytes.Take(encoding.GetPreamble().Length).SequenceEqual(encoding.GetPreamble()))
        ?? new UTF8Encoding(false);
      var preamble = Encoding.GetPreamble().Length;
      var text = Encoding.GetString(bytes, preamble, bytes.Length - preamble);
      OriginalLineEnding = LineEndings.Detect(text);
      myText = LineEndings.UnifyLineSeparators(text, LineEnding.LF);
    }

    public string Moniker { get; }
    public Encoding Encoding { get; }
    internal LineEnding OriginalLineEnding { get; }

    public IBuffer Buffer => new StringBuffer(myText);
    public string Text => myText;
    public DocumentRange DocumentRange => new DocumentRange(this, new TextRange(0, myText.Length));

    public event EventHandler<EventArgs<DocumentChange>> DocumentChanged;

    public void InsertText(int offset, string text) => ReplaceText(new TextRange(offset, offset), text);

    /// <summary>Replaces the text in <paramref name="range"/>, on the main thread.</summary>
    public void ReplaceText(TextRange range, string text)
    {
      if (!IdeShell.Idle.IsMainThread) throw new InvalidOperationException("Documents are edited on the main thread");
      if (range.StartOffset < 0 || range.StartOffset > range.EndOffset || range.EndOffset > myText.Length)
        throw new ArgumentOutOfRangeException(nameof(range), range + " is outside " + Moniker + " (0:" + myText.Length + ")");
      var change = new DocumentChange(this, range, text);
      myBeforeChange(change);
      myText = myText.Substring(0, range.StartOffset) + text + myText.Substring(range.EndOffset);
      DocumentChanged?.Invoke(this, new EventArgs<DocumentChange>(change));
      myAfterChange(change);
    }

    private List<int> LineStarts
    {
      get
      {
        var text = myText;
        var lines = myLines;
        if (lines != null && ReferenceEquals(lines.Item1, text)) return lines.Item2;
        var starts = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++)
        {
          if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
          if (text[i] == '\r' || text[i] == '\n') starts.Add(i + 1);
        }
        myLines = Tuple.Create(text, starts);
        return starts;
      }
    }

    private int Line(Int32<DocLine> line)
    {
      var index = (int) line;
      if (index < 0 || index >= LineStarts.Count) throw new ArgumentOutOfRangeException(nameof(line), "No line " + index + " in " + Moniker);
      return index;
    }

    public Int32<DocLine> GetLineCount() => (Int32<DocLine>) LineStarts.Count;

    public int GetLineStartOffset(Int32<DocLine> line) => LineStarts[Line(line)];

    public int GetLineEndOffsetWithLineBreak(Int32<DocLine> line)
    {
      var index = Line(line);
      return index + 1 < LineStarts.Count ? LineStarts[index + 1] : myText.Length;
    }

    public int GetLineEndOffsetNoLineBreak(Int32<DocLine> line)
    {
      var end = GetLineEndOffsetWithLineBreak(line);
      if (end > GetLineStartOffset(line) && myText[end - 1] == '\n') end--;
      if (end > GetLineStartOffset(line) && myText[end - 1] == '\r') end--;
      return end;
    }

    public string GetLineText(Int32<DocLine> line)
    {
      var start = GetLineStartOffset(line);
      return myText.Substring(start, GetLineEndOffsetNoLineBreak(line) - start);
    }

    /// <summary>Writes the text to the file with the file's line ending and encoding (with its BOM, if it had one).</summary>
    internal void Save()
    {
      var text = LineEndings.UnifyLineSeparators(myText, OriginalLineEnding);
      File.WriteAllBytes(Moniker, Encoding.GetPreamble().Concat(Encoding.GetBytes(text)).ToArray());
    }

    public override string ToString() => Moniker;
  }
}

namespace JetBrains.DocumentManagers.impl
{
  /// <summary>What the change manager publishes, from <see cref="DocumentManager.ChangeProvider"/>, after each edit of a document.</summary>
  public class ProjectFileDocumentChange
  {
    public ProjectFileDocumentChange(DocumentChange change, IProjectFile projectFile)
    {
      Document = change.Document;
      ProjectFile = projectFile;
      OldExtent = change.OldExtent;
      NewLength = change.NewLength;
    }

    public IDocument Document { get; }
    public IProjectFile ProjectFile { get; }
    public TextRange OldExtent { get; }
    public int OldLength => OldExtent.EndOffset - OldExtent.StartOffset;
    public int NewLength { get; }
  }
}

namespace JetBrains.DocumentManagers
{
  /// <summary>The documents of the open solution's files: one a file, for as long as the solution is open.</summary>
  [SolutionComponent]
  public class DocumentManager
  {
    private readonly ISolution mySolution;
    private readonly ChangeManager myChangeManager;
    private readonly Dictionary<FileSystemPath, Document> myDocuments = new Dictionary<FileSystemPath, Document>();

    public DocumentManager(Lifetime lifetime, ISolution solution, ChangeManager changeManager)
    {
      mySolution = solution;
      myChangeManager = changeManager;
      BeforeAnyDocumentChanged = new Signal<DocumentChange>(lifetime, "DocumentManager.BeforeAnyDocumentChanged");
    }

    /// <summary>The source under which document changes are published.</summary>
    public object ChangeProvider => this;

    /// <summary>Fires before each edit of a document is applied.</summary>
    public ISignal<DocumentChange> BeforeAnyDocumentChanged { get; }

    public IDocument GetOrCreateDocument(FileSystemPath path)
    {
      lock (myDocuments)
      {
        if (myDocuments.TryGetValue(path, out var document)) return document;
        if (!path.ExistsFile) throw new FileNotFoundException("No file " + path.FullPath, path.FullPath);
        document = new Document(path, BeforeAnyDocumentChanged.Fire,
          change => myChangeManager.Changed2.Fire(new ChangeEventArgs(new ChangeMap(ChangeProvider,
            new ProjectFileDocumentChange(change, TryGetProjectFile(change.Document))))));
        myDocuments[path] = document;
        return document;
      }
    }

    public IDocument TryGetDocument(IProjectFile projectFile) => TryGetDocument(projectFile.Location);

    public IDocument TryGetDocument(FileSystemPath path)
    {
      lock (myDocuments) return myDocuments.TryGetValue(path, out var document) ? document : null;
    }

    public FileSystemPath TryGetDocumentFilePath(IDocument document)
    {
      lock (myDocuments) return myDocuments.FirstOrDefault(pair => pair.Value == document).Key;
    }

    /// <summary>The file in the project whose folder holds the document's file (the innermost one), or null.</summary>
    public IProjectFile TryGetProjectFile(IDocument document)
    {
      var path = TryGetDocumentFilePath(document);
      if (path == null) return null;
      var project = mySolution.GetAllProjects().OfType<Project>()
        .Where(candidate => candidate.ProjectKind == ProjectModel.Properties.CSharp.ProjectKind.REGULAR_PROJECT)
        .Select(candidate => new { Project = candidate, Folder = Path.GetDirectoryName(candidate.Path) + Path.DirectorySeparatorChar })
        .Where(candidate => path.FullPath.StartsWith(candidate.Folder, StringComparison.Ordinal))
        .OrderByDescending(candidate => candidate.Folder.Length).FirstOrDefault()?.Project;
      return project?.GetProjectFile(path.FullPath);
    }
  }

  public class DocumentSavedEventArgs : EventArgs
  {
    public DocumentSavedEventArgs(IDocument document) { Document = document; }
    public IDocument Document { get; }
  }

  /// <summary>Saving documents to their files.</summary>
  [SolutionComponent]
  public class DocumentManagerOperations
  {
    public event EventHandler<DocumentSavedEventArgs> AfterDocumentSaved;

    /// <summary>Writes the document's text to its file, with the file's line ending and encoding.</summary>
    public void SaveDocument(IDocument document)
    {
      if (!IdeShell.Idle.IsMainThread) throw new InvalidOperationException("Documents are saved on the main thread");
      ((Document) document).Save();
      AfterDocumentSaved?.Invoke(this, new DocumentSavedEventArgs(document));
    }
  }
}

namespace JetBrains.ReSharper.Host.Features.Documents
{
  /// <summary>Rider's back-end document operations: Rider's documents have LF line breaks and remember the file's own.</summary>
  [SolutionComponent]
  public class HostDocumentOperationsImpl
  {
    public LineEnding GetOriginalLineEndings(IDocument document) => ((Document) document).OriginalLineEnding;
  }

  /// <summary>The front end's editors: the open documents in the order they were opened. Each is in
  /// <see cref="OpenDocuments"/> with the lifetime of its being open, which closing it (or the solution) ends.</summary>
  [SolutionComponent]
  public class EditorDocuments
  {
    private static readonly StandardPreconditions.ReadonlyToken ourToken = new StandardPreconditions.ReadonlyToken("EditorDocuments");

    private readonly Lifetime myLifetime;
    private readonly DocumentManager myDocumentManager;
    private readonly CollectionEvents<IDocument> myOpenDocuments;
    private readonly Dictionary<IDocument, LifetimeDefinition> myOpenLifetimes = new Dictionary<IDocument, LifetimeDefinition>();

    public EditorDocuments(Lifetime lifetime, DocumentManager documentManager)
    {
      myLifetime = lifetime;
      myDocumentManager = documentManager;
      myOpenDocuments = new CollectionEvents<IDocument>(lifetime, "EditorDocuments.OpenDocuments").EnsureReadonly(ourToken);
    }

    /// <summary>The open documents; viewers get each with the lifetime of its being open.</summary>
    public IReadonlyCollectionEvents<IDocument> OpenDocuments => myOpenDocuments;

    /// <summary>Opens the file's document in an editor (nothing happens when it is open already).</summary>
    public IDocument Open(FileSystemPath path)
    {
      if (!IdeShell.Idle.IsMainThread) throw new InvalidOperationException("Editors are opened on the main thread");
      var document = myDocumentManager.GetOrCreateDocument(path);
      if (myOpenLifetimes.ContainsKey(document)) return document;
      var open = Lifetimes.Define(myLifetime);
      myOpenLifetimes[document] = open;
      open.Lifetime.AddAction(() => myOpenLifetimes.Remove(document));
      myOpenDocuments.Add(document, ourToken);
      open.Lifetime.AddAction(() => myOpenDocuments.Remove(document, ourToken));
      return document;
    }

    /// <summary>The file's document if it is open in an editor, else null.</summary>
    public IDocument TryGetOpen(FileSystemPath path)
    {
      var document = myDocumentManager.TryGetDocument(path);
      return document != null && myOpenLifetimes.ContainsKey(document) ? document : null;
    }

    public void Close(IDocument document)
    {
      if (!IdeShell.Idle.IsMainThread) throw new InvalidOperationException("Editors are closed on the main thread");
      if (myOpenLifetimes.TryGetValue(document, out var open)) open.Terminate();
    }
  }
}
