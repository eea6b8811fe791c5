using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.dotCover.Ide.Core
{
  [ZoneMarker]
  public partial class ZoneMarker : IRequire<IDotCoverIdeCoreZone>
  {
  }
}
