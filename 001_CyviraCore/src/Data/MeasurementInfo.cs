using Cyvira.Core.Util;

namespace Cyvira.Core.Data
{
    /// <summary>
    /// Pairs a statistic with an optional unit; equality rests on both.
    /// </summary>
    public class MeasurementInfo : Structural
    {
        public Statistic Statistic { get; }
        public Option<UnitOfMeasure> Unit { get; }

        public override object Structure => (Statistic, Unit);

        public MeasurementInfo(Statistic statistic, Option<UnitOfMeasure> unit = default)
        {
            Statistic = statistic;
            Unit = unit;
        }

        /// <summary>
        /// Looks up both by ID; the unit search is scoped by the statistic's category, and no unit
        /// ID leaves Unit empty.
        /// </summary>
        public MeasurementInfo(int statID, Option<int> unitID = default)
        {
            Statistic =
                FeatureProperties.Statistics.Find(statID);

            Unit =
                unitID.Map(x => FeatureProperties.Units.Find(Statistic.Category, x));
        }
    }
}
