/*
 * Settable record of a named substance's densities at 0 °C and 25 °C plus a standard-gas flag.
 */
using System.Collections.Immutable;

namespace Cyvira.Core.Data;

public class DensityValue {
    public string NameShort { get; set; } = null!;
    public string NameLong { get; set; } = null!;
    public float DensityAt0c { get; set; }
    public float DensityAt25c { get; set; }
    public bool IsStandardGas { get; set; }
}
