/*
 * Hands out one notifications sink per unit test session, keyed by session id, and creates it on
 * the first request. The sink lives on the session's lifetime, and a termination action removes
 * its entry when that lifetime ends, so a later request with the same id gets a new sink.
 * Dictionary access, including that removal, is done under myAccess.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework.Session;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
    [SolutionComponent]
    internal class UnitTestSessionNotificationSinksRegistry: IUnitTestSessionNotificationSinksRegistry
    {
        private readonly IThreading myThreading;
        private readonly object myAccess = new object();

        [NotNull]
        private readonly IDictionary<string, INotificationsSink> myNotificationSinks =
            new Dictionary<string, INotificationsSink>();
        
        public UnitTestSessionNotificationSinksRegistry(IThreading threading)
        {
            myThreading = threading;
        }

        [NotNull]
        public INotificationsSink GetOrCreateNotificationsSink([NotNull] IUnitTestSession session)
        {
            lock (myAccess)
            {
                INotificationsSink notificationsSink;

                // A repeated request for a live session returns the same sink, so its
                // notifications accumulate in one place.
                if (myNotificationSinks.TryGetValue(session.Id, out notificationsSink))
                {
                    return notificationsSink;
                }

                notificationsSink = new NotificationsSink(session.Lifetime, myThreading);
                myNotificationSinks[session.Id] = notificationsSink;
                // The removal takes the lock again because it runs whenever the session lifetime
                // ends, outside this call.
                session.Lifetime.AddAction(() =>
                {
                    lock (myAccess)
                    {
                        myNotificationSinks.Remove(session.Id);
                    }
                });
                return notificationsSink;
            }
        }
    }
}
