/*
 * Converts between device text and typed measurement values. ParseFrom picks a Sprache parser from
 * the statistic's category, and the time and date categories also need a unit whose ID selects the
 * format. ParseResult then wraps the outcome in a Measurement that keeps the raw token. ToReading
 * and ToMeasurement move between a Measurement and a numeric Reading, and the "---" that
 * ToMeasurement writes for a missing value comes back as no value in the optional branch.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Cyvira.Core.Util;
using Sprache;
using static Sprache.Parse;

namespace Cyvira.Core.Data
{
    public static class MeasurementUtil
    {
        public static Option<Reading> ToReading(this Measurement source)
        {
            var type = source.Info.Statistic.Category.InferType();
            // Keeps only digits, '.', '+' and '-', so units and labels drop out: "+12.5 PSIA"
            // becomes "+12.5", while "---" stays "---" and later fails to parse.
            var raw = System.Text.RegularExpressions.Regex.Replace(source.Original, "[^0-9.+-]", "");
            
            // For optional types a failed parse gives an empty Value instead of throwing.
            if (type == typeof(Option<double>) || type == typeof(Option<int>))
            {
                return new Reading(
                    source.Info,
                    double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var val) ? Option.Some(val) : default(Option<double>));
            }
            else if (type == typeof(double) || type == typeof(int))
            {
                // Non-optional types use double.Parse, which throws when no number remains after
                // stripping, as with "---".
                return new Reading(
                    source.Info,
                    Option.Some(double.Parse(raw, CultureInfo.InvariantCulture)));
            }
            else
            {
                // Any other inferred type gives the default Option, so no Reading.
                return default;
            }
        }

        /// <summary>
        /// Always records Option&lt;double&gt; as the type and renders a missing value as "---",
        /// the dash form that OptionalValueParser reads as none.
        /// </summary>
        public static Measurement ToMeasurement(this Reading source) =>
            new Measurement(
                source.Info,
                typeof(Option<double>),
                source.Value,
                source.Value.Match(() => "---", x => x.ToStringFull(0)));

        /// <summary>
        /// Sprache's Parse does not demand that the whole token be consumed, so text after a match
        /// is ignored, and a token no parser accepts throws a ParseException. The numeric and Int
        /// categories accept a number or a run of dashes meaning none, while the other categories
        /// always wrap their result in Some.
        /// </summary>
        public static Measurement ParseFrom(MeasurementInfo info, string token)
        {
            switch (info.Statistic.Category)
            {
                case Category.Pressure:
                case Category.Temperature:
                case Category.VolumetricFlow:
                case Category.MassFlow:
                case Category.TrueMassFlow:
                case Category.Volume:
                case Category.Mass:
                case Category.TrueMass:
                case Category.ValveDrive:
                case Category.Fraction:
                case Category.Double:
                    return ParseResult((OptionalValueParser(ParseUtil.Double), info, token));
                
                case Category.TimeInterval:
                    return ParseResult((TimeIntervalParser(UnitOr("time interval", info)).Select(Option.Some), info, token));
                
                case Category.UserTime:
                    return ParseResult((UserTimeParser(UnitOr("user time", info)).Select(Option.Some), info, token));
                
                case Category.UserDate:
                    return ParseResult((UserDateParser(UnitOr("user date", info)).Select(Option.Some), info, token));
                
                case Category.MeasurementStatus:
                    return ParseResult((MeasurementStatusParser.Select(Option.Some), info, token));
                
                case Category.TemperatureSource:
                    return ParseResult((TemperatureSourceParser.Select(Option.Some), info, token));
                
                case Category.Int:
                    return ParseResult((OptionalValueParser(ParseUtil.Int), info, token));
                
                case Category.String:
                    return ParseResult((ParseUtil.VisibleString.Select(Option.Some), info, token));
                
                // A category not listed here throws rather than falling back to text.
                default:
                    throw new Exception($"Unexpected category ({info.Statistic.Category}).");
            }
        }

        /// <summary>
        /// ID 2 reads hours:minutes:seconds, and IDs 3 to 7 read one number in milliseconds,
        /// seconds, minutes, hours or days, so "90" with ID 5 is ninety minutes. Any other ID
        /// throws while the parser is built, before the token is read.
        /// </summary>
        private static Parser<TimeSpan> TimeIntervalParser(UnitOfMeasure unit) =>
            unit.ID switch
            {
                2 => HMSParser,
                3 => ParseUtil.Double.Select(TimeSpan.FromMilliseconds),
                4 => ParseUtil.Double.Select(TimeSpan.FromSeconds),
                5 => ParseUtil.Double.Select(TimeSpan.FromMinutes),
                6 => ParseUtil.Double.Select(TimeSpan.FromHours),
                7 => ParseUtil.Double.Select(TimeSpan.FromDays),
                _ => throw new Exception($"Unexpected time interval ID ({unit.ID}).")
            };

        /// <summary>
        /// ID 2 also reads seconds; ID 3 stops at minutes.
        /// </summary>
        private static Parser<TimeSpan> UserTimeParser(UnitOfMeasure unit) =>
            unit.ID switch
            {
                2 => HMSParser,
                3 => HMParser,
                _ => throw new Exception($"Unexpected user time ID ({unit.ID}).")
            };

        private static Parser<DateTime> UserDateParser(UnitOfMeasure unit) =>
            unit.ID == 2
                ? YMDParser
                : throw new Exception($"Unexpected user date ID ({unit.ID}).");

        /// <summary>
        /// Only the first letter is checked, case-insensitively, so "Completed" and "c" both give
        /// Completed; other visible text gives Unknown.
        /// </summary>
        private static Parser<MeasurementStatus> MeasurementStatusParser =>
            IgnoreCase('m').Return(MeasurementStatus.Measuring)
                .Or(IgnoreCase('c').Return(MeasurementStatus.Completed))
                .Or(IgnoreCase('a').Return(MeasurementStatus.Aborted))
                .Or(ParseUtil.VisibleString.Return(MeasurementStatus.Unknown));

        /// <summary>
        /// The combined forms are tried before the stream letter, and within each pair the short
        /// form is tried first; unmatched visible text becomes Unknown.
        /// </summary>
        private static Parser<TemperatureSource> TemperatureSourceParser =>
            IgnoreCase("m").Or(IgnoreCase("st+pr")).Return(TemperatureSource.StreamAndProbe)
                .Or(IgnoreCase("s").Or(IgnoreCase("stream")).Return(TemperatureSource.Stream))
                .Or(IgnoreCase("p").Or(IgnoreCase("probe")).Return(TemperatureSource.Probe))
                .Or(ParseUtil.VisibleString.Return(TemperatureSource.Unknown));

        /// <summary>
        /// Reuses HMParser and adds a colon and seconds: "1:30:15" gives 1 h 30 min 15 s.
        /// </summary>
        private static Parser<TimeSpan> HMSParser =>
            from hm in HMParser
            from _ in Parse.Char(':')
            from secs in ParseUtil.Double
            select hm.AddSeconds(secs);

        /// <summary>
        /// The parts are doubles with no range check, so "0:90" gives 1 h 30 min.
        /// </summary>
        private static Parser<TimeSpan> HMParser =>
            from hours in ParseUtil.Double
            from _ in Parse.Char(':')
            from mins in ParseUtil.Double
            select default(TimeSpan).AddHours(hours).AddMinutes(mins);

        /// <summary>
        /// The DateTime constructor throws on an out-of-range part such as month 13, instead of the
        /// parser failing.
        /// </summary>
        private static Parser<DateTime> YMDParser =>
            from year in ParseUtil.Int
            from _1 in Parse.Char('-')
            from month in ParseUtil.Int
            from _2 in Parse.Char('-')
            from day in ParseUtil.Int
            select new DateTime(year, month, day);

        /// <summary>
        /// The Measurement records T, the inner value type, rather than Option&lt;T&gt;, and keeps
        /// the token as its original text.
        /// </summary>
        private static Measurement ParseResult<T>((Parser<Option<T>> Parser, MeasurementInfo Info, string Token
            ) a) =>
            new Measurement(a.Info, typeof(T), a.Parser.Parse(a.Token), a.Token);

        /// <summary>
        /// Fails with a message naming the category when the info has no unit.
        /// </summary>
        private static UnitOfMeasure UnitOr(string category, MeasurementInfo info) =>
            info.Unit
                .RequireValue($"Parsing {category} requires unit value.");

        /// <summary>
        /// The value parser is tried first; if it fails, one or more '-' characters give none, so
        /// "---" parses to an empty Option.
        /// </summary>
        internal static Parser<Option<T>> OptionalValueParser<T>(Parser<T> source) =>
            source.Select(Option.Some)
                .Or(Parse.Char('-').AtLeastOnce().Select(_ => Option<T>.None));
    }
}
