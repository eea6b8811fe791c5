/*
 * Status a statement range can carry; Normal is the first member and so the enum's default value.
 */
namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface
{
  public enum StatementRangeStatus
  {
    Normal,
    Modified,
    New,
    Outdated
  }
}
