using System;
using System.Linq;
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

        /// <summary>
        /// Takes the first statistic of the category in the statistics table (Absolute Pressure
        /// for Pressure, Mass Flow for MassFlow, Total Volume for Volume) and the unit of that
        /// category with this ID.
        /// </summary>
        public MeasurementInfo(Category category, int unitID)
        {
            Statistic = FeatureProperties.Statistics.Table.FirstOrDefault(x => x.Category == category)
                ?? throw new ArgumentException($"No statistic for category ({category}).", nameof(category));

            Unit = FeatureProperties.Units.Find(category, unitID);
        }
    }
}
