/*
 * Returns the notifications sink for a unit test session, creating one when needed.
 */
using JetBrains.ReSharper.UnitTestFramework.Session;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface
{
  public interface IUnitTestSessionNotificationSinksRegistry
  {
    INotificationsSink GetOrCreateNotificationsSink(IUnitTestSession session);
  }
}
