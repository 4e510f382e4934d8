/*
 * String extensions for case-insensitive comparison, parsing into Option values, repetition,
 * counted regex replacement and splitting on an arbitrary separator.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Cyvira.Core.Util
{
    public static class StringUtil
    {
        public static bool EqualsCaseless(this string source, string other)
        {
            // Ordinal comparison, and two nulls compare equal.
            return string.Equals(source, other, StringComparison.OrdinalIgnoreCase);
        }

        public static bool ContainsCaseless(this string source, string other)
        {
            return source.Contains(other, StringComparison.OrdinalIgnoreCase);
        }

        public static Option<bool> ParseBool(this string source)
        {
            // Parse failures, including null input, give None instead of throwing.
            return bool.TryParse(source, out var value) ? value : Option<bool>.None;
        }

        public static Option<int> ParseInt(this string source)
        {
            // Uses the current culture, as do ParseUInt and ParseDateTime.
            return int.TryParse(source, out var value) ? value : Option<int>.None;
        }

        public static Option<uint> ParseUInt(this string source)
        {
            return uint.TryParse(source, out var value) ? value : Option<uint>.None;
        }

        public static Option<DateTime> ParseDateTime(this string source)
        {
            return DateTime.TryParse(source, out var value) ? value : Option<DateTime>.None;
        }

        public static Option<double> ParseDouble(this string source)
        {
            // Invariant culture with thousands separators, so "1,234.5" gives 1234.5 on any
            // machine.
            return double.TryParse(source, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value) ? value : Option<double>.None;
        }

        public static string Repeat(this string source, int count)
        {
            // Zero or negative counts are rejected before reaching NumUtil.Times.
            if (count < 1) throw new ArgumentException("Count must be positive.");
            
            var builder = new StringBuilder();
            NumUtil.Times(count, () => builder.Append(source));
            return builder.ToString();
        }

        public static string ReplaceRegex(this string source, string pattern, string replacement)
        {
            _ = source.RegexCountReplace(pattern, replacement, out var result);
            return result;
        }

        public static int RegexCountReplace(this string source, string pattern, string replacement, out string result)
        {
            var count = 0;
            // match.Result expands substitutions such as $1 in replacement, and the callback
            // counts each match.
            result = Regex.Replace(source, pattern, match => { count += 1; return match.Result(replacement); });
            return count;
        }

        public static string[] Lines(this string source, string newline, bool keepEmpty = true)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(newline)) return Array.Empty<string>();

            var tokens = new System.Collections.Generic.List<string>();

            // Only text followed by a separator is kept: "a\nb\n" gives ["a", "b"], while "a\nb"
            // gives only ["a"], since text after the last separator is dropped.
            for (var index = source.IndexOf(newline); index != -1; index = source.IndexOf(newline))
            {
                tokens.Add(source.Substring(0, index));
                // Stops once the separator ends the string, leaving nothing to search.
                if (index + newline.Length >= source.Length) break;
                source = source[(index + newline.Length)..];
            }

            // keepEmpty false removes the empty tokens that consecutive separators produce.
            return keepEmpty ? tokens.ToArray() : tokens.Where(token => token.Length > 0).ToArray();
        }
    }
}
