/*
 * Declares an empty interface that extends IFiltersProviderLive, adding no members.
 */
namespace JetBrains.dotCover.Ide.Core.Filtering.Model.Interface
{
  public interface ISolutionFiltersProvider : IFiltersProviderLive
  {
  }
}
