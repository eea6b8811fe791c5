/*
 * Turns solution coverage notifications into Rider UI through two subscriptions on the same
 * collection. Operation notifications become indeterminate, non-cancelable background tasks; all
 * other types become one-shot notification popups titled Unit Tests Coverage, flagged as errors
 * only for the Error type.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model.Notifications;
using JetBrains.ReSharper.Host.Features.BackgroundTasks;

namespace JetBrains.dotCover.RiderPlugin.Backend.UnitTesting.SolutionCoverage
{
  [SolutionComponent]
  internal class RiderSolutionCoverageNotificationsConsumer
  {
    public RiderSolutionCoverageNotificationsConsumer(
      Lifetime lifetime, ISolutionCoverageNotificationsSink solutionCoverageNotificationsSink, 
      RdNotificationsModel rdNotificationsModel, RiderBackgroundTaskHost riderBackgroundTaskHost)
    {
      // ForEachItem passes each item its own lifetime, so the task added below is tied to that
      // notification and ends when it leaves the collection.
      solutionCoverageNotificationsSink.Notifications.ForEachItem(lifetime, (notificationLifetime, notification) =>
      {
        if (notification.First != NotificationType.Operation)
          return;

        var builder = RiderBackgroundTaskBuilder.Create()
          .WithTitle("Coverage analysis")
          .WithHeader($"Unit Tests Coverage / {notification.Second}")
          .AsNonCancelable().AsIndeterminate();
        
        riderBackgroundTaskHost.AddNewTask(notificationLifetime, builder);
      });

      // Reacts only to additions, so one popup is fired per added notification; Operation items
      // are skipped because the handler above already shows them.
      solutionCoverageNotificationsSink.Notifications.AddRemove.Advise_Add(lifetime, args =>
      {
        var notificationType = args.Value.First;

        if (notificationType == NotificationType.Operation)
          return;

        var notificationText = args.Value.Second;
        var entryType = notificationType == NotificationType.Error
          ? RdNotificationEntryType.ERROR
          : RdNotificationEntryType.INFO;

        var notificationEntry =
          new RdNotificationEntry("Unit Tests Coverage", notificationText, notificationType == NotificationType.Error, entryType);
        rdNotificationsModel.Notification.Fire(notificationEntry);
      });
    }
  }
}
