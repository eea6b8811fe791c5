/*
 * Declares that this namespace's components require the dotCover interactive core zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.dotCover.Interactive.Core
{
    [ZoneMarker]
    public class ZoneMarker : IRequire<IDotCoverInteractiveCoreZone>
    {
    }
}
