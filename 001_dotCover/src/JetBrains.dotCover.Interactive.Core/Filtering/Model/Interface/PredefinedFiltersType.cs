/*
 * Read from settings to choose which predefined filters GlobalFiltersProvider adds.
 */
namespace JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface
{
  public enum PredefinedFiltersType
  {
    None,
    ExcludeSystemAndDotCover,
    IncludeSolution,
  }
}
