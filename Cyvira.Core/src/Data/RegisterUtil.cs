/*
 * Applies the int bit-mask helpers to a Register's value; IntegrateBits returns a new Register at
 * the same location rather than changing the original.
 */
using Cyvira.Core.Util;

namespace Cyvira.Core.Data
{
    public static class RegisterUtil
    {
        public static int Bits(this Register source, int mask) =>
            source.Value.Bits(mask);

        public static bool BitsEnabled(this Register source, int mask) =>
            source.Value.BitsEnabled(mask);
        
        public static Register IntegrateBits(this Register source, int mask, int value) =>
            new Register(source.Location, source.Value.IntegrateBits(mask, value));
    }
}
