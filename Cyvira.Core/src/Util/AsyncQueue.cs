using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvira.Core.Util
{
    /// <summary>
    /// Runs bodies one at a time, in the order Run was called; each body's result or exception goes
    /// to its caller. While Enabled is false, Run fails with InvalidOperationException unless
    /// enabledDisableCheck is false. With queueForMore false, a Run made from inside a body of this
    /// queue runs at once instead of waiting behind that body (which would never finish).
    /// </summary>
    public class AsyncQueue
    {
        static readonly AsyncLocal<AsyncQueue> Running = new AsyncLocal<AsyncQueue>();

        readonly object Lock = new object();
        Task Tail = Task.CompletedTask;

        public bool Enabled { get; set; } = true;

        public Task Run
        (
            Action body,
            bool configureAwait = true,
            bool enabledDisableCheck = true,
            bool queueForMore = true
        ) => Run(() =>
        {
            body();
            return Task.FromResult(Unit.Default);
        }, configureAwait, enabledDisableCheck, queueForMore);

        public Task Run
        (
            Func<Task> body,
            bool configureAwait = true,
            bool enabledDisableCheck = true,
            bool queueForMore = true
        ) => Run(async () =>
        {
            await body().ConfigureAwait(configureAwait);
            return Unit.Default;
        }, configureAwait, enabledDisableCheck, queueForMore);

        public async Task<T> Run<T>
        (
            Func<Task<T>> body,
            bool configureAwait = true,
            bool enabledDisableCheck = true,
            bool queueForMore = true
        )
        {
            if (enabledDisableCheck && !Enabled) throw new InvalidOperationException("The queue is disabled.");
            if (!queueForMore && Running.Value == this) return await body().ConfigureAwait(configureAwait);

            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Task previous;
            lock (Lock)
            {
                previous = Tail;
                Tail = done.Task;
            }

            try
            {
                await previous.ConfigureAwait(configureAwait);
                Running.Value = this;
                return await body().ConfigureAwait(configureAwait);
            }
            finally
            {
                done.SetResult();
            }
        }
    }
}
