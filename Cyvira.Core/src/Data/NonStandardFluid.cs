/*
 * DensityValue subtype with gas and corrosion flags; its static IsStandardGas is false, unlike
 * StandardGas.
 */
namespace Cyvira.Core.Data
{
    public class NonStandardFluid : DensityValue
    {
        public bool IsGasAt0c { get; set; }
        public bool IsGasAt25c { get; set; }
        public bool IsCorrosive { get; set; }

        public static bool IsStandardGas => false;
    }
}
