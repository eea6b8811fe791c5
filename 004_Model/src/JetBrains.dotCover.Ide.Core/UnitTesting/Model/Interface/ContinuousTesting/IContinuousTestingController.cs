/*
 * Declares an interface with no members and no base interfaces.
 */
namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  public interface IContinuousTestingController
  {
  }
}
