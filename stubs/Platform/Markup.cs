// Stand-in for the IDE's document markup (JetBrains.TextControl.DocumentMarkup) and Rider's markup host
// (JetBrains.ReSharper.Host.Features.Daemon): each document open in the editor has a markup adapter; the highlighters that a
// contributor adds become front-end models through the model creator of the highest priority that takes them.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.Rider.Model;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.TextControl.DocumentMarkup
{
  public enum AreaType
  {
    EXACT_RANGE,
    LINES,
  }

  public class HighlighterAttributes
  {
    public HighlighterAttributes(string id, System.Drawing.Color color)
    {
      Id = id;
      Color = color;
    }

    public string Id { get; }
    public System.Drawing.Color Color { get; }
  }

  public class ErrorStripeAttributes
  {
    public static readonly ErrorStripeAttributes Empty = new ErrorStripeAttributes();
  }

  public interface IGutterMark { }
  public interface IGutterMarkInfo { }
  public class HihglighterContext { }

  public interface IHighlighter
  {
    TextRange Range { get; }
    bool IsValid { get; }
    IDocument Document { get; }
    HighlighterAttributes Attributes { get; }
    string Key { get; }
    int Layer { get; }
    AreaType AreaType { get; }
    string AttributeId { get; }
    ErrorStripeAttributes ErrorStripeAttributes { get; }
    bool HasToolTip { get; }
    string ToolTip { get; }
    bool HasErrorStripeToolTip { get; }
    string ErrorStripeToolTip { get; }
    bool HasRichTextTooltip { get; }
    RichTextBlock RichTextToolTip { get; }
    object UserData { get; set; }
    IGutterMark GutterMark { get; }
    IGutterMarkInfo GutterMarkInfo { get; }
    HihglighterContext Context { get; }
  }

  public interface IHighlightingAttributeRegistry
  {
    HighlighterAttributes GetAttributes(string id);
  }

  /// <summary>The highlighting attributes by id with their colours in the light scheme: the IDE registers the plug-in's
  /// highlighter ids (its HighlighterIds class) with the colours of the same names (its HighlighterColorsLight class).</summary>
  [ShellComponent]
  public class HighlightingAttributeRegistry : IHighlightingAttributeRegistry
  {
    private readonly Dictionary<string, System.Drawing.Color> myColors = new Dictionary<string, System.Drawing.Color>();

    public HighlightingAttributeRegistry(IdeShell.Shell shell)
    {
      var types = shell.Assemblies.SelectMany(assembly => assembly.GetTypes()).ToList();
      var ids = types.FirstOrDefault(type => type.Name == "HighlighterIds");
      var colors = types.FirstOrDefault(type => type.Name == "HighlighterColorsLight");
      if (ids == null || colors == null) return;
      foreach (var field in ids.GetFields().Where(field => field.IsLiteral))
      {
        var color = colors.GetField(field.Name);
        if (color != null) myColors[(string) field.GetValue(null)] = System.Drawing.ColorTranslator.FromHtml((string) color.GetValue(null));
      }
    }

    public HighlighterAttributes GetAttributes(string id) =>
      new HighlighterAttributes(id, myColors.TryGetValue(id, out var color) ? color : System.Drawing.Color.Empty);
  }

  public interface IDocumentMarkup
  {
    IDocument Document { get; }
  }
}

namespace JetBrains.Rider.Model
{
  public class DocumentVersion
  {
    public DocumentVersion(int version) { Version = version; }
    public int Version { get; }
  }

  /// <summary>A highlighter as the front end is sent it.</summary>
  public class HighlighterModel
  {
    /// <summary>
    /// The exact-range flag, document version and properties are dropped in this stub, so a model
    /// keeps only layer, id, attribute id and offsets, whereas the Rider model carries all of them
    /// to the front end.
    /// </summary>
    public HighlighterModel(int layer, bool isExactRange, DocumentVersion documentVersion, object properties, long id, string attributeId,
      int startOffset, int endOffset)
    {
      Layer = layer;
      Id = id;
      AttributeId = attributeId;
      StartOffset = startOffset;
      EndOffset = endOffset;
    }

    public int Layer { get; }
    public long Id { get; }
    public string AttributeId { get; }
    public int StartOffset { get; }
    public int EndOffset { get; }
  }

  public class TooltipModel { }

  public class HtmlStringTooltipModel : TooltipModel
  {
    public HtmlStringTooltipModel(string html, object unused) { Html = html; }
    public string Html { get; }
    public override string ToString() => Html ?? "(no tooltip)";
  }

  public class TooltipProviderModel
  {
    public Platform.RdFramework.Tasks.RdEndpoint<long, TooltipModel> GetTooltip { get; } = new Platform.RdFramework.Tasks.RdEndpoint<long, TooltipModel>();
  }
}

namespace JetBrains.ReSharper.Host.Features.Daemon
{
  public static class HighlighterModelCreatorPriorities
  {
    public const int LINE_MARKERS = 100;
  }

  public interface IRiderHighlighterModelCreator
  {
    bool Accept(IHighlighter highlighter);
    int Priority { get; }
    HighlighterModel CreateModel(long id, DocumentVersion documentVersion, IHighlighter highlighter, int shift);
  }

  /// <summary>What a contributor of highlighters to a document's markup is given.</summary>
  public class RiderMarkupModelContributor
  {
    private readonly RiderMarkupModelAdapter myAdapter;
    internal RiderMarkupModelContributor(RiderMarkupModelAdapter adapter) { myAdapter = adapter; }
    public IDocumentMarkup DocumentMarkup => myAdapter;

    /// <summary>
    /// The changed highlighters passed as the third argument are ignored in this stub, so only
    /// additions and removals reach the models; the platform's markup updates changed highlighters
    /// as well.
    /// </summary>
    public void OnHighlighterChanged(IReadOnlyCollection<IHighlighter> added, IReadOnlyCollection<IHighlighter> removed, object changed) =>
      myAdapter.Change(added ?? new IHighlighter[0], removed ?? new IHighlighter[0]);
  }

  public interface IRiderMarkupModelAdapter
  {
    T GetExtension<T>(Key<T> key) where T : class;
    IHighlighter GetHighlighter(long id);
  }

  /// <summary>A document's markup in the front end: the models of its highlighters, and the extensions made for it by key.</summary>
  public class RiderMarkupModelAdapter : IRiderMarkupModelAdapter, IDocumentMarkup
  {
    private readonly List<IRiderHighlighterModelCreator> myCreators;
    private readonly Dictionary<long, IHighlighter> myHighlighters = new Dictionary<long, IHighlighter>();
    private readonly Dictionary<string, object> myExtensions = new Dictionary<string, object>();
    private long myNextId;

    private readonly Dictionary<long, TextRange> myRanges = new Dictionary<long, TextRange>();

    internal RiderMarkupModelAdapter(Lifetime lifetime, IDocument document, IEnumerable<IRiderHighlighterModelCreator> creators)
    {
      Document = document;
      myCreators = creators.OrderByDescending(creator => creator.Priority).ToList();
      Contributor = new RiderMarkupModelContributor(this);
      document.DocumentChanged += OnDocumentChanged;
      lifetime.AddAction(() => document.DocumentChanged -= OnDocumentChanged);
    }

    /// <summary>Where a highlighter's model is now: the front end moves it with the edits of the text, as the editor does.</summary>
    public TextRange RangeOf(long id)
    {
      lock (myHighlighters) return myRanges[id];
    }

    private void OnDocumentChanged(object sender, EventArgs<DocumentChange> args)
    {
      var change = args.Value;
      int Move(int offset) => offset < change.OldExtent.StartOffset ? offset
        : offset >= change.OldExtent.EndOffset ? offset + change.NewLength - change.OldExtent.Length : change.OldExtent.StartOffset;
      lock (myHighlighters)
        foreach (var id in myRanges.Keys.ToList())
          myRanges[id] = new TextRange(Move(myRanges[id].StartOffset), Move(myRanges[id].EndOffset));
    }

    public IDocument Document { get; }
    public RiderMarkupModelContributor Contributor { get; }

    /// <summary>The front end's models of the highlighters, by id.</summary>
    public Dictionary<long, HighlighterModel> Models { get; } = new Dictionary<long, HighlighterModel>();

    public T GetExtension<T>(Key<T> key) where T : class
    {
      lock (myExtensions)
      {
        if (!myExtensions.TryGetValue(key.Name, out var extension)) myExtensions[key.Name] = extension = Activator.CreateInstance<T>();
        return (T) extension;
      }
    }

    /// <summary>The extension made under a key's name, if any.</summary>
    public object GetExtension(string name)
    {
      lock (myExtensions) return myExtensions.TryGetValue(name, out var extension) ? extension : null;
    }

    public IHighlighter GetHighlighter(long id)
    {
      lock (myHighlighters) return myHighlighters.TryGetValue(id, out var highlighter) ? highlighter : null;
    }

    internal void Change(IEnumerable<IHighlighter> added, IEnumerable<IHighlighter> removed)
    {
      lock (myHighlighters)
      {
        foreach (var id in myHighlighters.Where(pair => removed.Contains(pair.Value)).Select(pair => pair.Key).ToList())
        {
          myHighlighters.Remove(id);
          Models.Remove(id);
          myRanges.Remove(id);
        }
        foreach (var highlighter in added)
        {
          var id = ++myNextId;
          var creator = myCreators.FirstOrDefault(candidate => candidate.Accept(highlighter));
          // Every model gets document version 0 and a shift of 0 here, instead of the document's
          // current version and offset shift as in Rider.
          var model = creator != null
            ? creator.CreateModel(id, new DocumentVersion(0), highlighter, 0)
            : new HighlighterModel(highlighter.Layer, highlighter.AreaType == AreaType.EXACT_RANGE, new DocumentVersion(0), null, id, highlighter.AttributeId,
              highlighter.Range.StartOffset, highlighter.Range.EndOffset);
          if (model == null) continue;
          myHighlighters[id] = highlighter;
          Models[id] = model;
          myRanges[id] = new TextRange(model.StartOffset, model.EndOffset);
        }
      }
    }
  }

  /// <summary>The markup adapters of the documents open in the editor.</summary>
  [ProjectModel.SolutionComponent]
  public class RiderMarkupHost
  {
    public RiderMarkupHost(Lifetime lifetime, JetBrains.ReSharper.Host.Features.Documents.EditorDocuments editor, IEnumerable<IRiderHighlighterModelCreator> creators)
    {
      MarkupAdapters = new CollectionEvents<IRiderMarkupModelAdapter>(lifetime, "RiderMarkupHost.MarkupAdapters");
      var list = creators.ToList();
      editor.OpenDocuments.View(lifetime, (documentLifetime, document) =>
        MarkupAdapters.Add(documentLifetime, new RiderMarkupModelAdapter(documentLifetime, document, list)));
    }

    public CollectionEvents<IRiderMarkupModelAdapter> MarkupAdapters { get; }

    public RiderMarkupModelAdapter GetAdapter(IDocument document) => MarkupAdapters.Cast<RiderMarkupModelAdapter>().FirstOrDefault(adapter => adapter.Document == document);
  }

  public static class RiderMarkupUtils
  {
    public static IList<IReadOnlyCollection<IHighlighter>> SplitByLimit(IReadOnlyCollection<IHighlighter> highlighters, int limit) =>
      highlighters.Select((highlighter, index) => new { highlighter, index }).GroupBy(item => item.index / limit)
        .Select(group => (IReadOnlyCollection<IHighlighter>) group.Select(item => item.highlighter).ToList()).ToList();
  }
}

namespace JetBrains.Util
{
  public class Key<T>
  {
    public Key(string name) { Name = name; }
    public string Name { get; }
  }
}
