/*
 * Extension helpers that act on any value: running a side effect and returning the value, running
 * a function under a monitor lock, and wrapping a value in a weak reference or in a Named,
 * Selectable or Timestamp.
 */
using System;

namespace Cyvira.Core.Util
{
    public static class ObjectUtil
    {
        public static T Also<T>(this T source, Action<T> body)
        {
            body(source);
            return source;
        }

        /// <summary>
        /// Returns body's result while holding the monitor on source; Locked and ExceptionUtil
        /// guard their fields this way.
        /// </summary>
        public static T Lock<T>(this Object source, Func<T> body)
        {
            lock (source)
            {
                return body();
            }
        }

        public static WeakReference<T> Weak<T>(this T source) where T : class
        {
            return new WeakReference<T>(source);
        }

        public static Named<T> Named<T>(this T source, String name)
        {
            return new Named<T>(source, name);
        }

        public static Selectable<T> Selectable<T>(this T source, Boolean isSelected)
        {
            return new Selectable<T>(source, isSelected);
        }

        public static Timestamp<T> Timestamp<T>(this T source)
        {
            return new Timestamp<T>(source);
        }
    }
}
