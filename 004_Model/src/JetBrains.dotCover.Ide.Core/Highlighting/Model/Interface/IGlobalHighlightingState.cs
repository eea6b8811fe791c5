/*
 * Declares an empty interface extending IHighlightingState; it adds no members.
 */
namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface
{
  public interface IGlobalHighlightingState : IHighlightingState
  {
  }
}
