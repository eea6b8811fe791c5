/*
 * Declares that components in this namespace require the dotCover external local workspace zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.dotCover.Core.Workspaces;

namespace JetBrains.dotCover.Interactive.Core.Workspaces.Model.External.Satellite
{
    [ZoneMarker]
    public class ZoneMarker : IRequire<IDotCoverExternalLocalWorkspaceZone>
    {
    }
}
