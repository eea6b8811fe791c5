// Stand-in for the IDE platform's rich text (JetBrains.UI.RichText).
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace JetBrains.UI.RichText
{
  /// <summary>
  /// This stub keeps only the font style; the platform's TextStyle also carries foreground and
  /// background colours.
  /// </summary>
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

    public string ToHtml() => string.Concat(myParts.Select(part =>
    {
      var text = System.Net.WebUtility.HtmlEncode(part.Key);
      return part.Value.FontStyle.HasFlag(FontStyle.Bold) ? "<b>" + text + "</b>" : text;
    }));
  }

  public static class RichTextBlockToHtml
  {
    /// <summary>One line a block line; bold parts in &lt;b&gt;.</summary>
    public static string ToHtml(RichTextBlock block) => string.Join("<br/>", block.Lines.Select(line => line.ToHtml()));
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
