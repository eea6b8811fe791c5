/*
 * Declares an empty interface that extends IFiltersProvider without adding members.
 */
using JetBrains.dotCover.Core.Filtering.Model.Interface;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface
{
  public interface IGlobalFiltersProvider : IFiltersProvider
  {
  }
}
