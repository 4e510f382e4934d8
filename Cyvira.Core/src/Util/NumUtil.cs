/*
 * Numeric helpers for clamping, bit masks, rounding, invariant-culture formatting, percent scaling
 * and joining 16-bit registers into 32-bit integers. Bottom and Top are a lower and an upper bound
 * built on Math.Max and Math.Min, and Clamp chains them. Round limits its places through Clamp,
 * and RoundLike combines InferPlaces with Bottom.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Cyvira.Core.Util
{
    public static class NumUtil
    {
        /// <summary>
        /// Equals 10,000,000; PercentToPPB multiplies by it and PPBToPercent divides by it.
        /// </summary>
        private const Double PPBPercentFactor = 100D * 100D * 1000D;

        /// <summary>
        /// Raises source to at least target: 3.Bottom(5) is 5, while 8.Bottom(5) stays 8.
        /// </summary>
        public static Int32 Bottom(this Int32 source, Int32 target)
        {
            return Math.Max(source, target);
        }

        public static Int32 Top(this Int32 source, Int32 target)
        {
            return Math.Min(source, target);
        }

        /// <summary>
        /// Throws when the range is inverted. Otherwise, for example, 20.Clamp(0, 15) is 15 and
        /// -2.Clamp(0, 15) is 0.
        /// </summary>
        public static Int32 Clamp(this Int32 source, Int32 min, Int32 max)
        {
            if (min > max) throw new Exception("Min must be <= max.");

            return source.Bottom(min).Top(max);
        }

        public static Double Bottom(this Double source, Double target)
        {
            return Math.Max(source, target);
        }

        public static Double Top(this Double source, Double target)
        {
            return Math.Min(source, target);
        }

        public static Double Clamp(this Double source, Double min, Double max)
        {
            if (min > max) throw new Exception("Min must be <= max.");

            return source.Bottom(min).Top(max);
        }

        public static Int32 ClampInt(this Double source)
        {
            return (Int32) source.Clamp(Int32.MinValue, Int32.MaxValue);
        }

        /// <summary>
        /// The cast truncates after clamping, so 12.9 gives 12 and 300.0 gives 255.
        /// </summary>
        public static Byte ClampByte(this Double source)
        {
            return (Byte) source.Clamp(0, 255);
        }

        /// <summary>
        /// Checks for emptiness, then finds min, max and mean in one loop, so a lazy source is
        /// enumerated twice. Example: 1, 2, 6 gives (1, 6, 3).
        /// </summary>
        public static (Double pMin, Double pMax, Double pAvg) MinMaxAvg(this System.Collections.Generic.IEnumerable<Double> source)
        {
            if (!source.Any()) throw new InvalidOperationException("Cannot take min/max/avg of empty collection.");

            var min = Double.MaxValue;
            var max = Double.MinValue;
            var avg = 0.0;
            var count = 0;
            foreach (var x in source)
            {
                min = Math.Min(min, x);
                max = Math.Max(max, x);
                avg += x;
                count++;
            }

            avg /= count;

            return (min, max, avg);
        }

        public static Int32 Bits(this Int32 source, Int32 mask)
        {
            return source & mask;
        }

        /// <summary>
        /// True only when every bit of mask is set in source, so a mask of 0 always gives true.
        /// </summary>
        public static Boolean BitsEnabled(this Int32 source, Int32 mask)
        {
            return source.Bits(mask) == mask;
        }

        /// <summary>
        /// Replaces the bits selected by mask with those of value and keeps the rest. Example:
        /// source 0b1010, mask 0b0110 and value 0b0100 give 0b1100.
        /// </summary>
        public static Int32 IntegrateBits(this Int32 source, Int32 mask, Int32 value)
        {
            return (source & ~mask) | (value & mask);
        }

        public static void Times(this Int32 source, Action body)
        {
            for (var i = 0; i < source; i++) body();
        }

        public static Double Round(this Double source, Int32 places = 0)
        {
            // Math.Round accepts only 0 to 15 digits, so places outside that range are clamped
            // instead of throwing.
            return Math.Round(source, places.Clamp(0, 15));
        }

        public static Single Round(this Single source, Int32 places = 0)
        {
            // MathF.Round accepts only 0 to 6 digits, so places are clamped to that range.
            return MathF.Round(source, places.Clamp(0, 6));
        }

        public static String FullDecimalFormat(Int32 wholeDigits = 1)
        {
            return new String('0', wholeDigits) + "." + new String('#', 339);
        }

        public static String ToStringFull(this Double source, Int32 minPlaces = 0)
        {
            // Prints at least minPlaces decimals, padding with zeros, and more only when present,
            // in the invariant culture. Example: 2.5 with minPlaces 2 gives 2.50.
            return source.ToString("0." + new String('0', minPlaces) + new String('#', 339 - minPlaces), CultureInfo.InvariantCulture);
        }

        public static String ToStringPlaces(this Double source, Int32 places, Boolean forceZeros = false)
        {
            // Places at or below zero give a whole number. With forceZeros, 1.5 at 3 places gives
            // 1.500; without it, 1.5.
            return source.ToString("0." + new String(
                forceZeros ? '0' : '#', places <= 0 ? 0 : places), CultureInfo.InvariantCulture);
        }

        public static String DeviceFormat(this Double source)
        {
            // Larger magnitudes get fewer decimals: 12.345 uses 0.0 and prints 12.3, while 0.05
            // uses 0.0000 and prints 0.0500.
            source = Math.Abs(source);
            if (source < 1.0e-9) return "0.00";
            if (source >= 100) return "0";
            if (source >= 10) return "0.0";
            if (source >= 1) return "0.00";
            if (source >= 0.1) return "0.000";
            if (source >= 0.01) return "0.0000";
            if (source >= 0.001) return "0.00000";
            if (source >= 0.0001) return "0.000000";
            if (source >= 0.00001) return "0.0000000";
            if (source >= 0.000001) return "0.00000000";
            return "0.000000000";
        }

        public static String ToDeviceFormat(this Double source)
        {
            return source.ToString(DeviceFormat(source), CultureInfo.InvariantCulture);
        }

        public static Int32 InferPlaces(this Double source)
        {
            // Counts decimals in the full invariant text: 1.25 gives 2 and 3.0 gives 0.
            var parts = source.ToStringFull(0).Split('.');
            return parts.Length >= 2 ? parts.Last().Length : 0;
        }

        public static Double RoundLike(this Double source, Double other, Int32 minPlaces = 3)
        {
            // Example: 2.34567 rounded like 1.5 gives 2.346, since 1 inferred place is raised to
            // the minimum of 3.
            return source.Round(other.InferPlaces().Bottom(minPlaces));
        }

        public static Double PPBToPercent(this Int32 source)
        {
            // Example: 5,000,000 becomes 0.5.
            return (source / PPBPercentFactor).Round(7);
        }

        /// <summary>
        /// Rounds to a whole number first; Convert.ToInt32 throws OverflowException outside the
        /// Int32 range. Example: 0.25 gives 2,500,000.
        /// </summary>
        public static Int32 PercentToPPB(this Double source)
        {
            return Convert.ToInt32((source * PPBPercentFactor).Round());
        }

        // Modbus Conversion
        public static Int32 ToInt16(this UInt16 value) => BitConverter.ToInt16(BitConverter.GetBytes(value));
        public static UInt32 ToUInt16(this UInt16 value) => BitConverter.ToUInt16(BitConverter.GetBytes(value));
        /// <summary>
        /// Treats the first element as the high 16 bits, so [0x0001, 0x0002] gives 0x00010002. On
        /// little-endian machines the passed array is reversed in place, so the caller's array is
        /// left reversed. At least two elements are needed for the four bytes read.
        /// </summary>
        public static UInt32 ToUInt32(this UInt16[] array)
        {
            if (BitConverter.IsLittleEndian) Array.Reverse(array);
            var bytes = new Byte[array.Length * 2];
            Buffer.BlockCopy(array, 0, bytes, 0, array.Length * 2);
            return BitConverter.ToUInt32(bytes);
        }
        /// <summary>
        /// Uses the same register order as ToUInt32, read as signed, so [0xFFFF, 0xFFFF] gives -1.
        /// It also reverses the array in place on little-endian machines.
        /// </summary>
        public static Int32 ToInt32(this UInt16[] array)
        {
            if (BitConverter.IsLittleEndian) Array.Reverse(array);
            var bytes = new Byte[array.Length * 2];
            Buffer.BlockCopy(array, 0, bytes, 0, array.Length * 2);
            return BitConverter.ToInt32(bytes);
        }
    }
}
