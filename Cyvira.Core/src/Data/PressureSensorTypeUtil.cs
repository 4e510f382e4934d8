/*
 * Maps a pressure sensor type to its measurement statistic and to its setpoint statistic, using
 * fixed IDs in FeatureProperties.Statistics; any type other than absolute, gauge or differential
 * throws.
 */
using System;
using static Cyvira.Core.Data.FeatureProperties;

namespace Cyvira.Core.Data
{
    public static class PressureSensorTypeUtil
    {
        public static Statistic InferStatistic(this PressureSensorType source) =>
            source switch
            {
                PressureSensorType.Absolute => Statistics.Find(2),
                PressureSensorType.Gauge => Statistics.Find(6),
                PressureSensorType.Differential => Statistics.Find(7),
                _ => throw new Exception($"Unexpected pressure type ({source})."),
            };

        /// <summary>
        /// Covers the same three cases as InferStatistic but looks up the setpoint statistic IDs.
        /// </summary>
        public static Statistic InferSetpointStatistic(this PressureSensorType source) =>
            source switch
            {
                PressureSensorType.Absolute => Statistics.Find(34),
                PressureSensorType.Gauge => Statistics.Find(38),
                PressureSensorType.Differential => Statistics.Find(39),
                _ => throw new Exception($"Unexpected pressure type ({source})."),
            };
    }
}
