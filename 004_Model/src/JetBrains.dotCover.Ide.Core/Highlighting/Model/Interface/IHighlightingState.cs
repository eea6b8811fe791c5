/*
 * Holds the never-null property that switches coverage highlighting on or off.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface
{
  public interface IHighlightingState
  {
    [NotNull]
    IProperty<bool> HighlightingEnabled { get; }
  }
}
