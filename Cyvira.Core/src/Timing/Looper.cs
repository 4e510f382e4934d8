/*
 * Runs an async body repeatedly on a loop paced by Rate. Running and Rate are exposed as signals,
 * and Changes merges their changes. Start launches the loop through Observable.FromAsync and keeps
 * the subscription. Disposing that subscription cancels the token, which ends the loop and cancels
 * any pending delay. Changing Rate while running restarts the loop so the new rate takes effect.
 */
using System;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyvira.Core.Util;

namespace Cyvira.Core.Timing
{
    public class Looper : IChange
    {
        /// <summary>
        /// A fresh Changes is built on each access.
        /// </summary>
        public Changes Changes => new Changes()
            .With(RunningChanges)
            .With(RateChanges);

        readonly Signal<bool> _Running = false.Signal();

        public bool Running => _Running.Value;
        public IObservable<bool> RunningChanges => _Running.Values;

        readonly Signal<TimeSpan> _Rate;

        public TimeSpan Rate
        {
            get => _Rate.Value;
            set => _Rate.Value = value;
        }
        public IObservable<TimeSpan> RateChanges => _Rate.Values;

        readonly Func<CancellationToken, Task> Body;
        IDisposable _disposable;
        readonly Stopwatch runTimer = new Stopwatch();
        public Looper
        (
            Func<CancellationToken, Task> body,
            TimeSpan rate
        )
        {
            Body = body;
            _Rate = rate.Signal();
            // Skip(1) drops the current rate that the signal replays on subscribe. Throttle waits
            // for 50 ms of quiet, so a burst of rate changes triggers one restart. The restart
            // only happens if the loop is running.
            _Rate.Values
                .Skip(1)
                .Throttle(50.Milliseconds())
                .Subscribe(async (_) => {
                    if (Running)
                    {
                        await Stop();
                        Start();
                    }
                });
        }

        public void Start() {
            // Disposing the previous subscription first means a second Start cancels the earlier
            // loop instead of running two at once.
            _disposable?.Dispose();
            _disposable = Observable
                .FromAsync
                (
                    async (CancellationToken token) =>
                    {
                        while (!token.IsCancellationRequested)
                        {
                            runTimer.Restart();
                            await TaskUtil.IgnoreErrors(Body(token));
                            runTimer.Stop();

                            // The delay is Rate minus the body's run time, so iterations start
                            // about one Rate apart. With Rate 1000 ms and a body taking 300 ms,
                            // the loop waits 700 ms. If the body takes 1200 ms, there is no wait
                            // and the next iteration starts at once.
                            if (runTimer.ElapsedMilliseconds < Rate.TotalMilliseconds)
                            {
                                await Task.Delay
                                (
                                    Rate.Subtract(runTimer.ElapsedMilliseconds.Milliseconds()),
                                    token
                                );
                            }
                        }
                    }
                ).Subscribe();
            _Running.Value = true;
        }

        public async Task Stop()
        {
            // Disposal runs on a thread-pool task, which is awaited. Running becomes false only
            // after the subscription is disposed.
            await Task.Run(() =>
            {
                _disposable?.Dispose();
                _Running.Value = false;
                return Task.CompletedTask.IgnoreErrors();
            });
        }
    }
}
