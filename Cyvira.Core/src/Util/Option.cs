/*
 * Models a value that is either present (Some) or absent (None): Option<T> holds the state and the
 * static Option class supplies constructors and combinators over it. Every path into a Some goes
 * through the Option<T> constructor, which rejects null, so a converted or mapped null throws
 * instead of producing Some(null). Combinators read the struct only through HasValue, so a None
 * passes through Map, Bind, Narrow and Join untouched. The sequence helpers either skip Nones
 * lazily or collapse a sequence all-or-nothing, and the Try helpers turn any exception into None.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Cyvira.Core.Util
{
    public static class Option
    {
        public static Option<T> Some<T>(this T source)
        {
            return new Option<T>(source);
        }

        public static Option<T> None<T>()
        {
            return Option<T>.None;
        }

        /// <summary>
        /// Null gives None; any other reference goes through the implicit conversion into Some.
        /// </summary>
        public static Option<T> FromNullable<T>(this T source) where T : class
        {
            return source == null ? Option<T>.None : source;
        }

        public static Option<T> FromNullable<T>(this T? source) where T : struct
        {
            return source.HasValue ? source.Value : Option<T>.None;
        }

        /// <summary>
        /// Exactly one of the two delegates runs, chosen by whether a value is present.
        /// </summary>
        public static R Match<T, R>(this Option<T> source, Func<R> none, Func<T, R> some)
        {
            return source.HasValue(out var value) ? some(value) : none();
        }

        /// <summary>
        /// A null returned by map reaches the implicit conversion and throws ArgumentNullException.
        /// </summary>
        public static Option<R> Map<T, R>(this Option<T> source, Func<T, R> map)
        {
            return source.HasValue(out var value) ? map(value) : Option<R>.None;
        }

        public static Option<R> Bind<T, R>(this Option<T> source, Func<T, Option<R>> bind)
        {
            return source.HasValue(out var value) ? bind(value) : Option<R>.None;
        }

        /// <summary>
        /// Flattens one level: Some(Some(x)) gives Some(x), while Some(None) and None both give
        /// None.
        /// </summary>
        public static Option<T> Join<T>(this Option<Option<T>> source)
        {
            return source.Bind(x => x);
        }

        public static T Or<T>(this Option<T> source, Func<T> or)
        {
            return source.HasValue(out var value) ? value : or();
        }

        /// <summary>
        /// A value failing the predicate becomes None, e.g. Some(4) with x &gt; 5 gives None.
        /// </summary>
        public static Option<T> Narrow<T>(this Option<T> source, Func<T, bool> predicate)
        {
            return source.Bind(x => predicate(x) ? x : Option<T>.None);
        }

        public static void IfNone<T>(this Option<T> source, Action action)
        {
            if (!source.HasValue(out _)) action();
        }

        public static void IfSome<T>(this Option<T> source, Action<T> action)
        {
            if (source.HasValue(out var value)) action(value);
        }

        public static T RequireValue<T>(this Option<T> source, string message)
        {
            // Throws a plain Exception carrying the caller's message when empty.
            return source.HasValue(out var value) ? value : throw new Exception(message);
        }

        public static IEnumerable<T> Somes<T>(this IEnumerable<Option<T>> source)
        {
            // Lazy: Nones are skipped as the sequence is enumerated, keeping the order of the
            // Somes.
            foreach (var maybeT in source) if (maybeT.HasValue(out var value)) yield return value;
        }

        /// <summary>
        /// All-or-nothing: [Some 1, Some 2] gives Some([1, 2]), but the first None returns None at
        /// once and stops reading the sequence; an empty sequence gives Some of an empty list.
        /// </summary>
        public static Option<ImmutableList<T>> Join<T>(this IEnumerable<Option<T>> source)
        {
            var mutableList = new List<T>();
            foreach (var maybeT in source)
            {
                if (!maybeT.HasValue(out var value)) return Option<ImmutableList<T>>.None;

                mutableList.Add(value);
            }

            return mutableList.ToImmutableList();
        }

        public static Option<T> Try<T>(Func<T> body)
        {
            // The conversion of the result into an Option happens inside the try, so a null result
            // is caught like any exception and also yields None.
            try { return body(); }
            catch
            {
                return Option<T>.None;
            }
        }

        public static async Task<Option<T>> Try<T>(Func<Task<T>> body)
        {
            // Exceptions from starting the task and from awaiting it are both caught, and a null
            // result also becomes None here.
            try { return await body(); }
            catch
            {
                return Option<T>.None;
            }
        }

        public static Option<T> Cast<T>(object source)
        {
            T value;
            // A null source fails the type test and yields None.
            if (source is T) value = (T)source; else return Option<T>.None;

            return Some(value);
        }
    }

    /// <summary>
    /// The default value of the struct is None, since _HasValue starts false; OptionRaw lets
    /// callers read the value as object without knowing T.
    /// </summary>
    public readonly struct Option<T> : IEquatable<Option<T>>, OptionRaw
    {
        public static readonly Option<T> None = new Option<T>();

        private readonly bool _HasValue;
        private readonly T _Value;

        public static implicit operator Option<T>(T value)
        {
            return new Option<T>(value);
        }

        public Option(T value)
        {
            // This check keeps the invariant that a Some never holds null; the implicit conversion
            // and every Some helper rely on it.
            if (value == null) throw new ArgumentNullException(nameof(value), $"Option cannot contain a null value.");

            var nonNullableValue = value;
            _HasValue = true;
            _Value = nonNullableValue;
        }

        public bool HasValue([MaybeNullWhen(false)] out T value)
        {
            // When empty, value receives the default of T, which callers must ignore.
            value = _Value;
            return _HasValue;
        }

        public bool HasValueRaw([MaybeNullWhen(false)] out object value)
        {
            value = _Value;
            return _HasValue;
        }

        /// <summary>
        /// Instance form of Option.Map, so one type argument can be given: x.Map&lt;R&gt;(f).
        /// </summary>
        public Option<R> Map<R>(Func<T, R> map)
        {
            return _HasValue ? map(_Value) : Option<R>.None;
        }

        public bool Equals(Option<T> other)
        {
            // Two Nones are equal, a Some never equals a None, and two Somes compare their values
            // with the default equality comparer of T.
            return (!_HasValue && !other._HasValue) || (_HasValue && other._HasValue && EqualityComparer<T>.Default.Equals(_Value, other._Value));
        }

        public override bool Equals(object obj)
        {
            return obj is Option<T> option && Equals(option);
        }

        public static bool operator ==(Option<T> left, Option<T> right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Option<T> left, Option<T> right)
        {
            return !left.Equals(right);
        }

        public override int GetHashCode()
        {
            // None hashes to 0, consistent with all Nones being equal.
            return !_HasValue ? 0 : _Value != null ? _Value.GetHashCode() : 1;
        }

        public override string ToString()
        {
            return !_HasValue ? "None" : $"Some({_Value})";
        }
    }
}
