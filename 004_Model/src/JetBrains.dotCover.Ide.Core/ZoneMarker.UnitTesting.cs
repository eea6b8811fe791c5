using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.dotCover.Ide.Core
{
  public partial class ZoneMarker : IRequire<IDotCoverUnitTestingZone>
  {
  }
}
