/*
 * Notification model for operations, warnings and errors. Every notification is a pair of type and
 * message in an observable read-only list. Operation notifications are tied to a task, to a
 * lifetime, or to the returned IDisposable. Errors and warnings are added with or without a
 * lifetime, and a separate method clears those two kinds.
 */
using System;
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface
{
  public enum NotificationType
  {
    Operation,
    Warning,
    Error
  }

  public interface INotificationsSink
  {
    IReadonlyListEvents<Pair<NotificationType, string>> Notifications { get; }

    void AddOperationNotification(string operationName, Task operationTask);
    void AddOperationNotification(string operationName, Lifetime operationLifetime);
    IDisposable AddOperationNotification(string operationName);

    void AddErrorNotification(string message);
    void AddErrorNotification(string message, Lifetime lifetime);

    void AddWarningNotification(string message);
    void AddWarningNotification(string message, Lifetime lifetime);

    void ClearErrorsAndWarnings();
  }
}
