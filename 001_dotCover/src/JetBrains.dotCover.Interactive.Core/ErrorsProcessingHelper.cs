/*
 * Turns an exception into one message string, unwrapping aggregate exceptions from task code into
 * their joined inner messages.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Common.WCF;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core
{
    public static class ErrorsProcessingHelper
    {
        [NotNull]
        public static string GetErrorMessageByException([NotNull] Exception e)
        {
            var aggregateException = e as AggregateException;
            // Flatten merges nested aggregates, so an aggregate holding errors A and B yields "A.
            // B", with cancellation exceptions skipped.
            if (aggregateException != null)
                return aggregateException.Flatten().InnerExceptions
                    .Where(ie => !ie.Is<OperationCanceledException>() && !ie.Is<TaskCanceledException>())
                    .Select(innerException => innerException.Message).Join(". ");

            return e.Message;
        }
    }
}
