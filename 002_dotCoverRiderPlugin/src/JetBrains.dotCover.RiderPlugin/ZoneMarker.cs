using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Host.Features;


namespace JetBrains.dotCover.RiderPlugin
{
  /// <summary>
  /// This namespace and those below it require the host feature environment zone.
  /// </summary>
  [ZoneMarker]
  public class ZoneMarker : IRequire<IReSharperHostFeatureEnvironmentZone>
  {
  }
}
