/*
 * Requires IDotCoverUnitTestingZone for components declared in this namespace.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDotCoverUnitTestingZone>
  {
  }
}
