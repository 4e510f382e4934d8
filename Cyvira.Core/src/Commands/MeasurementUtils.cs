/*
 * Extension helpers that wrap a float or double in an Option and format a float to a set count of
 * significant digits, five by default, by giving the decimals whatever digits the integer part
 * leaves.
 */
using System;

using Cyvira.Core.Util;


namespace Cyvira.Core.Commands
{
    public static class MeasurementUtils
    {
        public static Option<float> AsOption(this float input) =>
            Option.Some<float>(input);

        public static Option<double> AsOption(this double input) =>
            Option.Some<double>(input);

        public static string AsTruncatedString(this float input) =>
            AsTruncatedString(input, 5);

        public static string AsTruncatedString(this float input, int sigDigits)
        {
            double value = Math.Truncate(input);
            // Values below one count as one integer digit, which also keeps Log10 away from zero
            // and negative input.
            double intDigits = value < 1 ? 1 : Math.Floor(Math.Log10(value) + 1);
            // For 123.456 with five digits, the integer part 123 has three digits, leaving two
            // decimal places.
            int decDigits = (int)(sigDigits - intDigits);

            if (decDigits <= sigDigits)
                return NumUtil.ToStringPlaces(input, decDigits);

            return value.ToString();
        }
    }
}
