/*
 * Order matters: filter providers read every scope not greater than their own.
 */
namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface
{
  public enum FilterScope
  {
    Global,
    Solution,
    ContinuousTesting,
  }
}
