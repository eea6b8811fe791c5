/*
 * Where coverage highlighting is drawn: markers, full lines, or both. OnlyMarkers is the default
 * value.
 */
namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface
{
  public enum HighlightingMode
  {
    OnlyMarkers,
    OnlyFullLine,
    MarkersAndFullLine
  }
}
