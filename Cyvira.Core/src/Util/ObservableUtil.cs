/*
 * Reactive helpers for filtering, sampling, combining, timing and awaiting observable streams.
 * Several build operators with Observable.Create and forward the source's errors and completion
 * unchanged. AnyLatest keeps a per-subscription list guarded by a lock. WithChanges re-emits items
 * when their change streams fire, using Switch so that only the newest item is followed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Cyvira.Core.Util
{
    public static class ObservableUtil
    {
        /// <summary>
        /// Forwards only the Option values that hold something and drops empty ones.
        /// </summary>
        public static IObservable<T> Somes<T>(this IObservable<Option<T>> source)
        {
            return Observable.Create<T>(observer => source.Subscribe(
                x =>
                {
                    if (x.HasValue(out var value)) observer.OnNext(value);
                }, observer.OnError, observer.OnCompleted));
        }

        public static IObservable<T> DistinctUntilChangedStructural<T>(this IObservable<T> source)
        {
            // When T is a collection type, consecutive items are compared by a key built with
            // Structural() over their elements. A new list with the same contents is therefore
            // suppressed, and null stays a null key. Other types use default equality.
            return typeof(IEnumerable).IsAssignableFrom(typeof(T))
                ? source.DistinctUntilChanged(xs =>
                    xs == null ? null : ((IEnumerable) xs).Cast<Object>().Structural())
                : source.DistinctUntilChanged();
        }

        public static IObservable<T> SampleImmediate<T>(this IObservable<T> source, TimeSpan interval)
        {
            // Emits the first value at once, then the latest value on every tick, even if
            // unchanged. Ticks start only after that first value, and source is subscribed once
            // per part.
            return source.FirstAsync().Concat(Observable.Interval(interval).WithLatestFrom(source, (_, x) => x));
        }

        public static IObservable<T> NonNull<T>(this IObservable<T> source)
        {
            return source.Where(x => x != null);
        }

        public static IObservable<Unit> ToUnit<T>(this IObservable<T> source)
        {
            return source.Select(_ => Unit.Default);
        }

        public static IObservable<Object> Box<T>(this IObservable<T> source) where T : struct
        {
            return source.Select(x => (Object) x);
        }

        public static BehaviorSubject<T> Behavior<T>(this T value)
        {
            return new BehaviorSubject<T>(value);
        }

        public static IObservable<(T value, Int32 index)> WithIndices<T>(this IObservable<T> source)
        {
            return source.Select((x, i) => (x, i));
        }

        public static IObservable<(T value, TimeSpan time)> WithTimes<T>(this IObservable<T> source)
        {
            return Observable.Create<(T value, TimeSpan time)>(observer =>
            {
                // Started per subscription, so each subscriber's times count from its own start.
                var start = Stopwatch.StartNew();
                return source.Subscribe(x => observer.OnNext((x, start.Elapsed)), observer.OnError,
                    observer.OnCompleted);
            });
        }

        /// <summary>
        /// Each time any input emits, outputs the latest values of all inputs heard from so far, in
        /// input order. Example: with three inputs where only the second has emitted 5, the output
        /// is [5]. An error or completion from any input ends the output.
        /// </summary>
        public static IObservable<ImmutableList<T>> AnyLatest<T>(this ImmutableList<IObservable<T>> source)
        {
            return Observable.Create<ImmutableList<T>>(observer =>
            {
                var values = Enumerable.Repeat((Option<T>) default, source.Count).ToList();
                var _lock = new Object();

                return new CompositeDisposable(source.Select((observable, index) =>
                    observable.Subscribe(x => observer.OnNext(_lock.Lock(() =>
                    {
                        values[index] = x;
                        return values.Somes().ToImmutableList();
                    })), observer.OnError, observer.OnCompleted)));
            });
        }
        public static IObservable<T> OnTaskPool<T>(this IObservable<T> source)
        {
            return source.SubscribeOn(TaskPoolScheduler.Default).ObserveOn(TaskPoolScheduler.Default);
        }

        public static IObservable<T> WithChanges<T>(this IObservable<T> source) where T : Timing.IChange
        {
            return source.WithChanges(x => x == null ? new Timing.Changes().All() : x.Changes.All());
        }

        public static IObservable<TSource> WithChanges<TSource>(
            this IObservable<TSource> source, Func<TSource, IObservable<Unit>> selectChanges)
        {
            // Emits each item at once, then again each time its change stream fires; Switch drops
            // the previous item's changes when a new item arrives.
            return source.Select(x => selectChanges(x).Select(_ => x).StartWith(x)).Switch();
        }

        /// <summary>
        /// Completes when source completes, or rethrows its error with the original stack trace;
        /// completion sets an empty Option in the task source.
        /// </summary>
        public static async Task SubscribeAwait<T>(this IObservable<T> source, Action<T> onNext)
        {
            var tcs = new TaskCompletionSource<Option<Exception>>();
            source.Subscribe(onNext, ex => { tcs.TrySetResult(ex); }, () => { tcs.TrySetResult(default); });
            (await tcs.Task).IfSome(error => ExceptionDispatchInfo.Capture(error).Throw());
        }
    }
}
