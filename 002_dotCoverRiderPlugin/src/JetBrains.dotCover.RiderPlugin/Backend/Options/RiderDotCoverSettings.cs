/*
 * Empty settings key, used as the parent of the coverage profiler settings key.
 */
using System.Reflection;
using JetBrains.Application.Settings;

namespace JetBrains.dotCover.RiderPlugin.Backend.Options
{
  [SettingsKey(typeof(Missing), "dotCover plugin settings")]
  internal class RiderDotCoverSettings
  {
  }
}
