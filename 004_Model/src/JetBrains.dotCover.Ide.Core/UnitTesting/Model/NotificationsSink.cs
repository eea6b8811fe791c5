/*
 * Keeps an observable list of operation, error and warning notifications, each keyed by its type
 * and text. A counter per key records how many times the same pair has been added. The pair shows
 * once in Notifications and leaves when its count returns to zero, or, for errors and warnings,
 * when ClearErrorsAndWarnings runs. Every change to the counters and the list happens inside an
 * ExecuteOrQueue callback rather than under a lock. Operation notifications end when their task
 * completes, their lifetime ends or the returned handle is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.Util;
using JetBrains.Util.Threading;
// ReSharper disable UnusedParameter.Local

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
    internal class NotificationsSink : INotificationsSink
    {
        private readonly IThreading myThreading;
        /// <summary>
        /// Reference counts; a key is present here exactly when its pair is in myNotifications,
        /// since each add, remove and clear updates both.
        /// </summary>
        private readonly IDictionary<Pair<NotificationType, string>, int> myGroupedNotificationsCounters;
        /// <summary>
        /// Required for every change to myNotifications, which is exposed read-only to consumers.
        /// </summary>
        private readonly StandardPreconditions.ReadonlyToken myReadonlyToken;
        private readonly ListEvents<Pair<NotificationType, string>> myNotifications;

        public NotificationsSink(Lifetime lifetime, IThreading threading)
        {
            myThreading = threading;
            myReadonlyToken = new StandardPreconditions.ReadonlyToken("NotificationsSink.ReadonlyToken");
            myGroupedNotificationsCounters = new Dictionary<Pair<NotificationType, string>, int>();
            myNotifications = new ListEvents<Pair<NotificationType, string>>(
                lifetime,
                "NotificationsSink.Notifications").EnsureReadonly(myReadonlyToken);
        }

        public IReadonlyListEvents<Pair<NotificationType, string>> Notifications => myNotifications;

        public void AddOperationNotification(string operationName, Task operationTask)
        {
            myThreading.ExecuteOrQueue("NotificationsSink.AddOperationNotification.Task", () =>
            {
                // A task already finished when the callback runs gets no notification, so nothing
                // is added that no continuation would remove.
                if (operationTask.IsCompleted)
                {
                    return;
                }

                // A lifetime of its own whose termination action removes the notification; only
                // the continuation below ends it.
                var operationLifetimeDef = Lifetimes.Define(EternalLifetime.Instance);
                var notification = Pair.Of(NotificationType.Operation, $"{operationName}...");
                AddNotificationInternal(notification);
                operationLifetimeDef.Lifetime.AddAction(() => RemoveNotificationInternal(notification));
                // ContinueWith without options runs on success, fault or cancellation, so every
                // outcome removes the entry, on the guarded main-thread scheduler. Example: two
                // running "Build" operations raise the count to 2, and the single "Build..." entry
                // stays until both tasks finish.
                operationTask.ContinueWith(
                    t => operationLifetimeDef.Terminate(),
                    myThreading.Tasks.GuardedMainThreadScheduler);
            });
        }

        public void AddOperationNotification(string operationName, Lifetime operationLifetime)
        {
            AddNotificationWithLifetime(Pair.Of(NotificationType.Operation, $"{operationName}..."), operationLifetime);
        }

        public IDisposable AddOperationNotification(string operationName)
        {
            // The caller ends the notification by disposing the returned lifetime object.
            var transientLifetime = new TransientLifetime();
            AddOperationNotification(operationName, transientLifetime);
            return transientLifetime;
        }

        public void AddErrorNotification(string message)
        {
            myThreading.ExecuteOrQueue("NotificationsSink.AddErrorNotification", () =>
            {
                var notification = Pair.Of(NotificationType.Error, message);
                // Not bound to any lifetime; ClearErrorsAndWarnings drops it.
                AddNotificationInternal(notification);
            });
        }

        public void AddErrorNotification(string message, Lifetime lifetime)
        {
            AddNotificationWithLifetime(Pair.Of(NotificationType.Error, message), lifetime);
        }

        public void AddWarningNotification(string message)
        {
            myThreading.ExecuteOrQueue("NotificationsSink.AddWarningNotification", () =>
            {
                var notification = Pair.Of(NotificationType.Warning, message);
                AddNotificationInternal(notification);
            });
        }

        public void AddWarningNotification(string message, Lifetime lifetime)
        {
            AddNotificationWithLifetime(Pair.Of(NotificationType.Warning, message), lifetime);
        }

        private void AddNotificationWithLifetime(Pair<NotificationType, string> notification, Lifetime lifetime)
        {
            // Wrapping the lifetime and checking it inside the queued callback means a lifetime
            // already ended by then adds nothing. That way no entry is left without its removal
            // action.
            var synchronizedLifetime = new SynchronizedLifetime(lifetime, SynchronizedLifetime.TerminationThreadAffinity.UIThread);
            myThreading.ExecuteOrQueue("NotificationsSink.AddNotification.Lifetime", () => synchronizedLifetime.ExecuteIfNotTerminated(() =>
            {
                AddNotificationInternal(notification);
                // Removal also goes through ExecuteOrQueue, whatever thread ends the lifetime.
                synchronizedLifetime.Lifetime.AddAction(() =>
                    myThreading.ExecuteOrQueue(
                        "NotificationsSink.RemoveNotification",
                        () => RemoveNotificationInternal(notification)));
            }));
        }

        public void ClearErrorsAndWarnings()
        {
            myThreading.ExecuteOrQueue("NotificationsSink.ClearErrorsAndWarnings", () =>
            {
                // Keys are copied first because removing from the dictionary while enumerating
                // Keys would throw. Operation keys stay, since their tasks or lifetimes still owe
                // a removal.
                var errorAndWarningKeys =
                    myGroupedNotificationsCounters.Keys.Where(k => k.First != NotificationType.Operation).ToList();

                foreach (var errorKey in errorAndWarningKeys)
                {
                    myGroupedNotificationsCounters.Remove(errorKey);
                    // The whole count is dropped. A later lifetime-bound removal of the same error
                    // finds no key and returns early.
                    myNotifications.Remove(errorKey, myReadonlyToken);
                }
            });
        }

        protected void AddNotificationInternal(Pair<NotificationType, string> notification)
        {
            // A duplicate only raises the count, and the list keeps its single entry, so listeners
            // see no change.
            if (myGroupedNotificationsCounters.ContainsKey(notification))
            {
                myGroupedNotificationsCounters[notification]++;
                return;
            }

            myGroupedNotificationsCounters[notification] = 1;
            myNotifications.Add(notification, myReadonlyToken);
        }

        protected void RemoveNotificationInternal(Pair<NotificationType, string> notification)
        {
            if (!myGroupedNotificationsCounters.ContainsKey(notification))
            {
                return;
            }

            // Example: a count of 2 drops to 1 and the entry stays. The next removal reaches 0 and
            // deletes both the key and the list entry.
            myGroupedNotificationsCounters[notification]--;
            if (myGroupedNotificationsCounters[notification] == 0)
            {
                myGroupedNotificationsCounters.Remove(notification);
                myNotifications.Remove(notification, myReadonlyToken);
            }
        }
    }
}
