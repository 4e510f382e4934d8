/*
 * Holds a single value in a BehaviorSubject and guards reads and writes with a lock. Values drops
 * consecutive repeats using structural comparison, while ValuesWithDuplicates emits every write.
 * New subscribers first receive the current value, because BehaviorSubject replays it.
 * SignalUtil.Signal wraps any value in a new Signal.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using Cyvira.Core.Util;

namespace Cyvira.Core.Timing
{
    public class Signal<T>
    {
        public IObservable<T> Values =>
            _Value
            .DistinctUntilChangedStructural()
            .OnTaskPool();
        public IObservable<T> ValuesWithDuplicates =>
            _Value
            .OnTaskPool();

        readonly BehaviorSubject<T> _Value;
        public T Value
        {
            get => Lock.Lock(() => _Value.Value);
            set
            {
                lock (Lock)
                {
                    _Value.OnNext(value);
                }
            }
        }

        readonly object Lock = new object();

        public Signal
        (
            T value
        )
        {
            _Value = new BehaviorSubject<T>(value);
        }

        /// <summary>
        /// Read and write happen under one lock, so concurrent updates cannot interleave between
        /// reading the old value and publishing the new one. A separate get then set cannot
        /// guarantee that.
        /// </summary>
        public void Update(Func<T, T> update)
        {
            lock (Lock)
            {
                _Value.OnNext(update(_Value.Value));
            }
        }
    }

    public static class SignalUtil
    {
        public static Signal<T> Signal<T>(this T value) => new Signal<T>(value);
    }
}
