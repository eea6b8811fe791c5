/*
 * Makes this namespace's components require the dotCover Rider plugin zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Resources.Shell;

namespace JetBrains.dotCover.RiderPlugin.Backend
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDotCoverRiderPluginZone>
  {
  }
}
