/*
 * Declares an empty interface that extends IFiltersProviderLive and adds no members.
 */
using JetBrains.dotCover.Ide.Core.Filtering.Model.Interface;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider
{
  public interface IContinuousTestingFiltersProvider : IFiltersProviderLive
  {
  }
}
