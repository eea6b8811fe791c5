// Stand-in for the IDE platform's documents and rich text (JetBrains.DocumentModel, JetBrains.UI.RichText).
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace JetBrains.DocumentModel
{
  public interface IDocument { }
}

namespace JetBrains.UI.RichText
{
  public class TextStyle
  {
    public static readonly TextStyle Default = new TextStyle();
    public FontStyle FontStyle { get; set; }
  }

  /// <summary>Text in parts, each with its style; it prints as plain text.</summary>
  public class RichText
  {
    private readonly List<KeyValuePair<string, TextStyle>> myParts = new List<KeyValuePair<string, TextStyle>>();

    public RichText() { }
    public RichText(string text) : this(text, TextStyle.Default) { }
    public RichText(string text, TextStyle style) { Append(text, style); }

    public bool IsEmpty => myParts.All(part => part.Key.Length == 0);

    public RichText Append(string text) => Append(text, TextStyle.Default);

    public RichText Append(string text, TextStyle style)
    {
      myParts.Add(new KeyValuePair<string, TextStyle>(text, style));
      return this;
    }

    public RichText Append(RichText text)
    {
      myParts.AddRange(text.myParts);
      return this;
    }

    public override string ToString() => string.Concat(myParts.Select(part => part.Key));
  }

  /// <summary>Lines of rich text.</summary>
  public class RichTextBlock
  {
    public List<RichText> Lines { get; } = new List<RichText>();

    public void Add(string text) => Lines.Add(new RichText(text));
    public void Add(RichText text) => Lines.Add(text);

    public override string ToString() => string.Join("\n", Lines);
  }
}
