/*
 * Marks this namespace's components as requiring the dotCover unit testing zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.UnitTesting
{
    [ZoneMarker]
    public class ZoneMarker : IRequire<IDotCoverUnitTestingZone>
    {
    }
}
