/*
 * Declares an empty interface extending INotificationsSink; it adds no members.
 */
namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ISolutionCoverageNotificationsSink : INotificationsSink
  {
  }
}
