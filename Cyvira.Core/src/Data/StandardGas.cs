/*
 * DensityValue subtype for a gas known by ID, with densities at two temperatures and a corrosion
 * flag; its static IsStandardGas is true.
 */
using static Cyvira.Core.Data.FeatureProperties;

namespace Cyvira.Core.Data
{
    public class StandardGas : DensityValue
    {
        public int ID { get; set; }
        public float DensityAt21_1111c { get; set; }
        public float DensityAt20c { get; set; }
        public bool IsCorrosive { get; set; }

        public static bool IsStandardGas => true;
    }
}
