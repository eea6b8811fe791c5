/*
 * Declares an empty interface extending IZone; it adds no members.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.dotCover.Ide.Core
{
  public interface IDotCoverIdeCoreZone : IZone
  {
  }
}
