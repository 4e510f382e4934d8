/*
 * Wraps a value so every read, write and update goes through one private lock; LockedUtil.Locked
 * wraps any value this way.
 */
using System;

namespace Cyvira.Core.Util
{
    public class Locked<T>
    {
        public T Value
        {
            get => Lock.Lock(() => _Value);
            set => Lock.Lock(() => _Value = value);
        }

        private readonly Object Lock = new Object();
        private T _Value;

        public Locked(T value)
        {
            _Value = value;
        }

        /// <summary>
        /// Runs update and stores its result inside the lock, so no other access interleaves with
        /// the read-modify-write; returns the new value.
        /// </summary>
        public T Update(Func<T, T> update)
        {
            return Lock.Lock(() => _Value = update(_Value));
        }
    }

    public static class LockedUtil
    {
        public static Locked<T> Locked<T>(this T source)
        {
            return new Locked<T>(source);
        }
    }
}
