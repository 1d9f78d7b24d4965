/*
 * Lets synchronous callers run async Graph and auth calls by starting them on the default thread
 * pool scheduler and blocking until they finish.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welrotec.IntuneWinPublish
{
    public static class AsyncExecutor
    {
        private static readonly TaskFactory TaskFactory =
            new TaskFactory(CancellationToken.None, TaskCreationOptions.None,
                TaskContinuationOptions.None, TaskScheduler.Default);

        public static TResult RunSync<TResult>(Func<Task<TResult>> func)
        {
            try
            {
                // Unwrap gives back the inner task so the wait lasts until the async body ends,
                // and GetResult rethrows its first exception as it is rather than wrapped.
                return TaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
