/*
 * Declares an empty interface extending IZone; it adds no members.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.dotCover.RiderPlugin
{
  public interface IDotCoverRiderPluginZone : IZone
  {
  }
}
