/*
 * Makes this namespace's components require the dotCover unit-testing zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.dotCover.Ide.Core.UnitTesting
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDotCoverUnitTestingZone>
  {
  }
}
