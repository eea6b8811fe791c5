/*
 * Declares an empty interface extending ISettingsProvider; it adds no members.
 */
namespace JetBrains.dotCover.Interactive.Core.Settings.Model.Interface
{
  public interface IGlobalSettingsProvider : ISettingsProvider
  {
  }
}
