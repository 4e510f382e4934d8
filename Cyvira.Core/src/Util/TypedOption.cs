using System;

namespace Cyvira.Core.Util
{
    /// <summary>
    /// An optional value together with the concrete type it has, or is to have when absent.
    /// </summary>
    public class TypedOption<T>
    {
        public Type Type { get; }
        public Option<T> Data { get; }

        public TypedOption(Type type) : this(type, Option<T>.None) { }

        public TypedOption(Type type, Option<T> data)
        {
            Type = type;
            Data = data;
        }

        /// <summary>
        /// True when Type is U or derives from it.
        /// </summary>
        public bool IsType<U>() => typeof(U).IsAssignableFrom(Type);

        /// <summary>
        /// Keeps Type; a value that is not a U becomes None.
        /// </summary>
        public TypedOption<U> Cast<U>() => new TypedOption<U>(Type, Data.Bind(x => Option.Cast<U>(x)));
    }

    public static class TypedOption
    {
        public static TypedOption<T> From<T>(this T value) => new TypedOption<T>(value.GetType(), value);
    }
}
