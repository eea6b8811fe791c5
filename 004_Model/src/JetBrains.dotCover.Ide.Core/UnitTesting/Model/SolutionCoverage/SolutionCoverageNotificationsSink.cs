/*
 * Gathers the notifications of every unit test session into one solution-wide sink. When a session
 * is created, each notification in its own sink is copied here with the session name as a prefix.
 * Each copy is removed when the original notification's lifetime ends.
 */
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageNotificationsSink : NotificationsSink, ISolutionCoverageNotificationsSink
  {
    public SolutionCoverageNotificationsSink(Lifetime lifetime,
      IUnitTestSessionNotificationSinksRegistry unitTestSessionNotificationSinksRegistry,
      IUnitTestSessionRepository unitTestSessionRepository,
      IThreading threading)
      : base(lifetime, threading)
    {
      unitTestSessionRepository.SessionCreated.Advise(lifetime, session =>
      {
        var sessionNotificationsSink = unitTestSessionNotificationSinksRegistry.GetOrCreateNotificationsSink(session);
        sessionNotificationsSink.Notifications.ForEachItem(session.Lifetime, (notificationLifetime, notification) =>
        {
          // Example: session "Smoke" and text "Build failed" give "Smoke: Build failed", with
          // First passed through unchanged. The name is read once, so a later rename does not
          // change copies already added.
          var notificationWithPrefix = Pair.Of(notification.First, string.Format("{0}: {1}", session.Name.Value, notification.Second));
          AddNotificationInternal(notificationWithPrefix);

          // Removes the same prefixed pair instance that was added just above.
          notificationLifetime.AddAction(() => RemoveNotificationInternal(notificationWithPrefix));
        });
      });
    }
  }
}
