using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface.UnitTesting;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDotCoverUnitTestingZone>
  {
  }
}
