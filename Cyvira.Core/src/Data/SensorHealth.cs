/*
 * Holds three register counts and decides health once, in the constructor, against a range chosen
 * by device version.
 */
using System.Linq;
using Cyvira.Core.Util;

namespace Cyvira.Core.Data
{
    /// <summary>
    /// Container for set of registers and indication of their general health.
    /// </summary>
    public class SensorHealth : Structural
    {
        public int Reg9Counts { get; }

        public int Reg10Counts { get; }

        public int Reg11Counts { get; }

        public bool IsHealthy { get; }

        /// <summary>
        /// Only the counts form Structure; IsHealthy and the version are not part of it.
        /// </summary>
        public override object Structure => (Reg9Counts, Reg10Counts, Reg11Counts);

        public SensorHealth(int reg9Counts, int reg10Counts, int reg11Counts, DeviceVersion version)
        {
            Reg9Counts = reg9Counts;
            Reg10Counts = reg10Counts;
            Reg11Counts = reg11Counts;
            
            // A ModernDeviceVersion with board revision R23, in any letter case, gets
            // -500000..500000, and every other version gets 3000..62000, bounds inclusive. A count
            // of 2500 is healthy on R23 but not elsewhere.
            var (min, max) = version is ModernDeviceVersion modern && modern.BoardRev.ToUpper() == "R23"
                ? (-500000, 500000)
                : (3000, 62000);

            IsHealthy = new[] {reg9Counts, reg10Counts, reg11Counts}
                .All(x => x >= min && x <= max);
        }
    }
}
