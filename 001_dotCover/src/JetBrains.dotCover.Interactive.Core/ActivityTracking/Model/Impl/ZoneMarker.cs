/*
 * Declares that this namespace's components require the IDotCoverActivityTrackingImplZone zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.dotCover.Interactive.Core.ActivityTracking.Model.Impl
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDotCoverActivityTrackingImplZone>
  {
  }
}
