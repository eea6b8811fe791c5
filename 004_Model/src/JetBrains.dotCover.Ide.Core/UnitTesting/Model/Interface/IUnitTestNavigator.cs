/*
 * Tries to navigate to a unit test element and returns whether navigation succeeded.
 */
using JetBrains.ReSharper.UnitTestFramework;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface
{
  public interface IUnitTestNavigator
  {
    bool TryNavigateTo(IUnitTestElement test);
  }
}
