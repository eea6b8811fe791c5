/*
 * Contract for obtaining the custom web proxy settings.
 */
using JetBrains.dotCover.Workspace.Contract.Infrastructure;

namespace JetBrains.dotCover.Interactive.Core.Infrastructure.Model.Interface
{
  public interface ICustomWebProxySettingsProvider
  {
    CustomWebProxySettings GetSettings();
  }
}
