/*
 * Declares a settings provider interface that adds nothing to ISettingsProvider.
 */
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;

namespace JetBrains.dotCover.Ide.Core.Settings.Model.Interface
{
  public interface IPersonalSolutionSettingsProvider : ISettingsProvider
  {
  }
}
