/*
 * Task helpers: continuations that ignore errors or run cleanup, blocking and non-blocking
 * timeouts, and From overloads that wrap synchronous or asynchronous delegates as tasks, turning
 * Actions into Unit-returning tasks via FuncUtil.From.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Reactive;

namespace Cyvira.Core.Util
{
    public static class TaskUtil
    {
        public static async Task<Unit> ToUnit(this Task source)
        {
            await source;
            return default;
        }
        
        public static async Task IgnoreErrors(this Task source)
        {
            // Every exception, cancellation included, is swallowed.
            try { await source; }
            catch { }
        }

        public static async Task Finally(this Task source, Func<Task> body)
        {
            // body runs whether source succeeds or faults; a fault of source is rethrown after
            // body completes, unless body itself throws, whose exception then replaces it.
            try { await source; }
            finally { await body(); }
        }

        public static T Timeout<T>(this Task<T> task, int timeoutMS, string what, Action cleanup = null)
        {
            // Blocks the calling thread until the task or the delay finishes; on success the
            // result, or the task's own exception, comes back through WaitSync.
            if (Task.WhenAny(task, Task.Delay(timeoutMS)).WaitSync() == task) return task.WaitSync();

            // On timeout the cleanup runs before the exception is thrown; the task itself is not
            // cancelled.
            cleanup?.Invoke();
            throw new TimeoutException($"{what} has timed out.");
        }

        public static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout)
        {
            using var timeoutCancellationTokenSource = new CancellationTokenSource();

            // Cancelling the delay when the task wins releases its timer; on timeout the task
            // keeps running and only the caller stops waiting.
            if (task == await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token)))
            {
                timeoutCancellationTokenSource.Cancel();
                return await task;
            }
            throw new TimeoutException("The operation has timed out.");
        }

        public static async Task Finally(this Task source, Action body)
        {
            await source.Finally(() => From(body));
        }

        /// <summary>
        /// GetResult rethrows the task's original exception instead of an AggregateException.
        /// </summary>
        public static T WaitSync<T>(this Task<T> task) => task.GetAwaiter().GetResult();

        /// <summary>
        /// The delegate runs synchronously on the caller's thread; an exception it throws is stored
        /// in the returned task.
        /// </summary>
        public static async Task<R> From<R>(Func<R> source) => await Task.FromResult(source());
        public static async Task<R> From<A, R>(Func<A, R> source, A a) => await Task.FromResult(source(a));
        public static async Task<R> From<A, B, R>(Func<A, B, R> source, A a, B b) => await Task.FromResult(source(a,b));
        public static async Task<R> From<A, B, C, R>(Func<A, B, C, R> source, A a, B b, C c) => await Task.FromResult(source(a, b, c));

        public static async Task<Unit> From(Action source) => await From(FuncUtil.From(source));
        public static async Task<Unit> From<A>(Action<A> source, A a) => await From(FuncUtil.From(source), a);
        public static async Task<Unit> From<A, B>(Action<A, B> source, A a, B b) => await From(FuncUtil.From(source), a, b);
        public static async Task<Unit> From<A, B, C>(Action<A, B, C> source, A a, B b, C c) => await From(FuncUtil.From(source), a, b, c);

        /// <summary>
        /// An exception thrown by source before it returns a task is also stored in the returned
        /// task.
        /// </summary>
        public static async Task From(Func<Task> source) => await source();
        public static async Task<R> From<R>(Func<Task<R>> source) => await source();
        public static async Task<R> From<A, R>(Func<A, Task<R>> source, A a) => await source(a);
        public static async Task<R> From<A, B, R>(Func<A, B, Task<R>> source, A a, B b) => await source(a, b);
        public static async Task<R> From<A, B, C, R>(Func<A, B, C, Task<R>> source, A a, B b, C c) => await source(a, b, c);
    }
}
