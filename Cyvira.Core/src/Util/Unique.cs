using System;

namespace Cyvira.Core.Util
{
    /// <summary>
    /// A value with a stable ID; equal when both the ID and the value are equal.
    /// </summary>
    public class Unique<T> : Structural
    {
        public Guid ID { get; }
        public T Value { get; }

        public override object Structure => (ID, Value);

        public Unique(Guid id, T value)
        {
            ID = id;
            Value = value;
        }
    }

    public static class UniqueUtil
    {
        public static Unique<T> Unique<T>(this T value, Guid id) => new Unique<T>(id, value);

        /// <summary>
        /// Keeps the ID.
        /// </summary>
        public static Unique<R> Map<T, R>(this Unique<T> source, Func<T, R> map) =>
            new Unique<R>(source.ID, map(source.Value));
    }
}
