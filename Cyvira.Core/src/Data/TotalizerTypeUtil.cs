/*
 * Maps a totalizer type to the Statistic for its total, its average and its peak, each fetched
 * from FeatureProperties.Statistics by a fixed ID, with Volume and Mass using neighbouring IDs.
 */
using System;

namespace Cyvira.Core.Data {
    public static class TotalizerTypeUtil {
        /// <summary>
        /// Extension method: Volume resolves to statistic 8 and Mass to 9; None throws because
        /// there is no statistic to report for it.
        /// </summary>
        public static Statistic InferStatistic(this TotalizerType source) {
            switch (source) {
                case TotalizerType.None: throw new Exception("Totalizer is not enabled.");
                case TotalizerType.Volume: return FeatureProperties.Statistics.Find(8);
                case TotalizerType.Mass: return FeatureProperties.Statistics.Find(9);
                // Reached for values cast from integers that match no named member, since C# enums
                // accept any underlying value.
                default: throw new Exception($"Unexpected totalizer type ({source}).");
            }
        }

        /// <summary>
        /// Same pattern as InferStatistic with IDs 68 and 69; InferPeakStatistic below uses 100 and
        /// 101.
        /// </summary>
        public static Statistic InferAverageStatistic(this TotalizerType source) {
            switch (source) {
                case TotalizerType.None: throw new Exception("Totalizer is not enabled.");
                case TotalizerType.Volume: return FeatureProperties.Statistics.Find(68);
                case TotalizerType.Mass: return FeatureProperties.Statistics.Find(69);
                default: throw new Exception($"Unexpected totalizer type ({source}).");
            }
        }

        public static Statistic InferPeakStatistic(this TotalizerType source) {
            switch (source) {
                case TotalizerType.None: throw new Exception("Totalizer is not enabled.");
                case TotalizerType.Volume: return FeatureProperties.Statistics.Find(100);
                case TotalizerType.Mass: return FeatureProperties.Statistics.Find(101);
                default: throw new Exception($"Unexpected totalizer type ({source}).");
            }
        }
    }
}
