using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.dotCover.Ide.Core
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDotCoverUnitTestingZone>
  {
  }
}
