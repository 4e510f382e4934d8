/*
 * Sprache parser combinators for signed and unsigned numbers, whitespace-tolerant tokens and one
 * table-row format, plus adapters between Sprache results and Option<T>. Number parsers first
 * build the matched text and convert it afterwards through TrySelect, so a conversion error such
 * as int overflow becomes an ordinary parse failure instead of an exception. Expected appends
 * readable expectations to failures, and VisibleToken lets grammars such as GasTableEntry ignore
 * surrounding control and whitespace characters.
 */
using Cyvira.Core.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Text.RegularExpressions;
using Sprache;
using Unit = System.Reactive.Unit;

namespace Cyvira.Core.Util
{
    public static class ParseUtil
    {
        #region Numbers

        public static Parser<string> Sign
        {
            // An absent sign becomes the empty string so it can be prefixed to the digits
            // unconditionally.
            get => Parse.Select(Parse.Chars('-', '+').Option(), x => x.Match(none: () => "", some: a => a.ToString()));
        }

        public static Parser<string> Digits
        {
            get => Parse.Digit.AtLeastOnce().Text();
        }

        public static Parser<int> Int
        {
            // For example "-42" parses to -42, while "99999999999" matches the digits but
            // int.Parse overflows, which TrySelect reports as a failure.
            get => Parse.SelectMany(Sign, sign => Digits, (sign, digits) => sign + digits).TrySelect(int.Parse).Expected("A valid integer.");
        }

        public static Parser<int> PositiveInt
        {
            // Accepts no sign, so "0" parses to 0 and "-1" fails.
            get => Digits.TrySelect(int.Parse).Expected("A valid integer.");
        }

        private static Parser<char> Dot
        {
            get => Parse.Char('.');
        }

        private static Parser<string> DigitsOptDot
        {
            // The trailing dot is consumed but dropped, so "12." yields "12".
            get => Parse.SelectMany(Digits, left => Dot.Option(), (left, optDot) => left);
        }

        private static Parser<string> DigitsDotDigits
        {
            get => Parse.SelectMany(Parse.SelectMany(Digits, left => Dot, (left, dot) => new { left = left, dot = dot }), a => Digits, (a, right) => a.left + '.' + right);
        }

        public static Parser<string> DotDigits
        {
            get => Parse.SelectMany(Dot, dot => Digits, (dot, right) => '.' + right);
        }

        public static Parser<double> Double
        {
            // Alternative order matters: DigitsDotDigits is tried first so "12.5" is not cut at
            // "12."; Or backtracks, so "12" falls through to DigitsOptDot and ".5" to DotDigits.
            // "-.5" becomes the text "-.5" and then -0.5, parsed with the invariant culture so the
            // dot is always the decimal separator.
            get => Parse.SelectMany(Sign, sign => DigitsDotDigits.Or(DotDigits).Or(DigitsOptDot), (sign, value) => sign + value).TrySelect(s => double.Parse(s, CultureInfo.InvariantCulture)).Expected("A valid number.");
        }

        #endregion

        #region ColINTech

        public static Parser<Gas> GasTableEntry(string deviceID)
        {
            // Reads the device ID and the letter g case-insensitively, then an integer gas ID,
            // then all remaining input as the name; with deviceID "d1", the input " D1 g 7
            // Methane " yields gas ID 7 and the name "Methane".
            return Parse.SelectMany(Parse.SelectMany(Parse.SelectMany(
                VisibleToken(Parse.IgnoreCase(deviceID)), _deviceID => VisibleToken(Parse.IgnoreCase('g')), (_deviceID, g) => new { _deviceID = _deviceID, g = g }),
                a => VisibleToken(Int), (a, gasID) => new { a = a, gasID = gasID }),
                a => Parse.Text(Parse.Many(Parse.AnyChar)), (a, gasName) => new Gas(a.gasID, gasName.Trim()));
        }

        #endregion

        #region Utilities

        public static Parser<char> Invisible
        {
            get => Parse.Char(x => char.IsControl(x) || char.IsWhiteSpace(x), "an invisible character");
        }

        public static Parser<char> Visible
        {
            get => Parse.Char(x => !char.IsControl(x) && !char.IsWhiteSpace(x), "a visible character");
        }

        public static Parser<string> InvisibleString
        {
            get => Parse.Text(Parse.AtLeastOnce(Invisible));
        }

        public static Parser<string> VisibleString
        {
            get => Parse.Text(Parse.AtLeastOnce(Visible));
        }

        public static Parser<Unit> Empty
        {
            // Always succeeds without consuming input.
            get => input => Result.Success(Unit.Default, input);
        }

        public static Parser<R> TrySelect<T, R>(this Parser<T> source, Func<T, R> selector)
        {
            return (input) =>
            {
                // A failure of the inner parser is passed on unchanged, retyped to R.
                var result = source(input);
                if (!result.WasSuccessful) return Result.Failure<R>(result.Remainder, result.Message, result.Expectations);
                try
                {
                    return Result.Success(selector(result.Value), result.Remainder);
                }
                catch (Exception exc)
                {
                    // A selector exception fails at the position after the matched text, keeping
                    // the inner parser's expectations.
                    return Result.Failure<R>(result.Remainder, exc.CombinedMessage(), result.Expectations);
                }
            };
        }

        public static bool TryTokens(this string data, string sep, out List<string> tokens, params Func<List<string>, bool>[] constraints)
        {
            // tokens stays null when data is null or empty; otherwise it is filled before the
            // constraints run and stays filled even if one of them rejects it.
            tokens = null;

            if (string.IsNullOrEmpty(data)) return false;

            // Empty entries are removed, so "a,,b" split on "," gives ["a", "b"].
            tokens = new List<string>(data.Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries));

            // Constraints run in order and stop at the first that returns false; null entries are
            // skipped.
            foreach (var c in constraints)
                if (c != null && !c(tokens)) return false;

            return true;
        }

        public static Option<T> ToOption<T>(this IOption<T> source)
        {
            return source.IsEmpty ? Util.Option<T>.None : (Option<T>)source.Get();
        }

        public static Option<T> ToOption<T>(this IResult<T> source)
        {
            // A failed result gives default(Option<T>), which is None.
            return source.WasSuccessful ? source.Value.Some() : default(Option<T>);
        }

        public static Parser<Option<T>> Option<T>(this Parser<T> source)
        {
            // When source fails, Optional succeeds without consuming input and the result maps to
            // None.
            return source.Optional().Select(ToOption);
        }

        #endregion

        #region Others

        public static Parser<Unit> ToUnit<T>(this Parser<T> source)
        {
            return source.Select(_ => Unit.Default);
        }

        public static Parser<T> VisibleToken<T>(this Parser<T> source)
        {
            // Any number of invisible characters, including none, are consumed on both sides; only
            // the inner token's value is returned.
            return Parse.SelectMany(Parse.SelectMany(Parse.Many(Invisible), leading => source, (leading, token) => new { leading = leading, token = token }),
                a => Parse.Many(Invisible), (a, trailing) => a.token);
        }

        public static Parser<C> Or<A, B, C>(this Parser<A> source, Func<A, C> mapSource, Parser<B> other, Func<B, C> mapOther)
        {
            // Both branches are mapped to the common type C before Parse.Or tries them in order.
            return Parse.Or(source.Select(mapSource), other.Select(mapOther));
        }

        public static Parser<T> Expected<T>(this Parser<T> source, IEnumerable<string> expectations)
        {
            return (input) =>
            {
                var result = source(input);
                // Successes pass through; failures keep their message and existing expectations
                // with the new ones appended.
                return result.WasSuccessful ? Result.Success(result.Value, result.Remainder) : Result.Failure<T>(result.Remainder, result.Message, result.Expectations.Concat(expectations));
            };
        }

        public static Parser<T> Expected<T>(this Parser<T> source, string expectation)
        {
            return Expected(source, new[] { expectation });
        }

        #endregion
    }
}
