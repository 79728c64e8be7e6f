/*
 * Lets a faulted background Task surface its error on the plugin's main synchronization context
 * instead of being lost. The base exception is captured with ExceptionDispatchInfo, so the
 * original stack trace is kept when it is rethrown there.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Resto.Front.Api.JoFotaraPlugin.Extensions;

internal static class ExceptionExtension
{
    private static void RethrowExceptionToMainThread(AggregateException aggregateException)
    {
        if (aggregateException == null)
            return;

        var ex = ExceptionDispatchInfo.Capture(aggregateException.GetBaseException());
        JoFotaraPlugin.MainSynchronizationContext.Post(innerEx => ((ExceptionDispatchInfo)innerEx).Throw(), ex);
    }

    /// <summary>
    /// The continuation runs only on fault; a task that succeeds or is cancelled posts nothing.
    /// </summary>
    internal static void RethrowExceptionToMainThread(this Task task) =>
        task.ContinueWith(failedTask => RethrowExceptionToMainThread(failedTask.Exception), TaskContinuationOptions.OnlyOnFaulted);
}
