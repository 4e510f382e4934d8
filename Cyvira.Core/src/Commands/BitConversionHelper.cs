using System;
using System.Linq;

namespace Cyvira.Core.Commands
{
    public static class BitConversionHelper
    {
        public static int GetMeasurement(ushort value) =>
            BitConverter.ToUInt16(BitConverter.GetBytes(value));

        /// <summary>
        /// The word is read as hundredths, e.g. 1234 gives 12.34.
        /// </summary>
        public static float GetIntValue(ushort value) =>
            value / 100F;

        /// <summary>
        /// The 32-bit integer is scaled by a thousand, e.g. 12345 becomes 12.345.
        /// </summary>
        public static float GetFloatValue(ushort[] value) =>
          GetInt(value) / 1000F;

        public static int GetInt(ushort[] value) =>
           BitConverter.ToInt32(GetBytes(value));

        public static float GetFloat(ushort[] value) =>
            BitConverter.ToSingle(GetBytes(value));

        /// <summary>
        /// Only the first two words are read, so the array needs at least two. On little-endian
        /// hosts they are swapped in a copy, leaving the caller's array as it was.
        /// </summary>
        public static byte[] GetBytes(ushort[] value)
        {
            if (BitConverter.IsLittleEndian)
            {
                value = value.Take(2).Reverse().ToArray();
            } 

            byte[] high = BitConverter.GetBytes(value[0]);
            byte[] low = BitConverter.GetBytes(value[1]);

            return high.Concat(low).ToArray();
        }
    }
}
