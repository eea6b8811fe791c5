/*
 * Activates the dotCover Rider plugin zone unconditionally, since the activator always reports
 * itself enabled.
 */
using JetBrains.Application.Environment;

namespace JetBrains.dotCover.RiderPlugin.Startup
{
  [ZoneActivator]
  public class ZonesActivator : IActivate<IDotCoverRiderPluginZone>
  {
    public bool ActivatorEnabled()
    {
      return true;
    }
  }
}
