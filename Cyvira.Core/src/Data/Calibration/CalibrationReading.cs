using System;
using System.Collections.Immutable;
using System.Linq;

using Cyvira.Core.Util;

namespace Cyvira.Core.Data.Calibration
{
    /// <summary>
    /// One comparison between the device under test and the calibration standard, with its variance
    /// check.
    /// </summary>
    public class CalibrationReading : Structural
    {
        public CalStandard CalStandard { get; }
        
        public Data DUT { get; }
        public Data Cal { get; }
        public UnitOfMeasure Unit => DUT.Unit;
        
        public double DUTFullScale { get; }
        public double ActualDUTVariancePercent { get; }
        public double AcceptableDUTVariancePercent { get; }
        /// <summary>
        /// A variance exactly equal to the limit still counts as acceptable.
        /// </summary>
        public bool Acceptable => ActualDUTVariancePercent <= AcceptableDUTVariancePercent;

        public override Object Structure => (CalStandard, DUT, Cal, DUTFullScale, ActualDUTVariancePercent, AcceptableDUTVariancePercent);

        public CalibrationReading(CalStandard calStandard, Data dut, Data cal, Reading dutMassFlowScale, double acceptableDUTVariancePercent)
        {
            CalStandard = calStandard;
            
            DUT = dut;
            // The standard's data is converted into the DUT unit so the two can be compared
            // directly.
            Cal = cal.Convert(DUT.Unit);
            if (!Cal.Readings.Any())
            {
                // Data built from min, max and average alone skips the per-reading rounding, so it
                // is rounded here to the DUT precision.
                Cal = Cal.RoundMMALike(DUT.Min);
            }
            // Throws if the full-scale reading cannot be converted to a value in the DUT unit.
            DUTFullScale = UnitConversions.Convert(dutMassFlowScale, DUT.Unit)
                .Value
                .RequireValue("Converted DUT Mass Flow Scale was missing.");
            // Spread relative to full scale: min 99.8, max 100.2 on a 200 full scale gives 0.2
            // percent.
            ActualDUTVariancePercent = 100.0 * (Math.Abs(DUT.Max - DUT.Min) / DUTFullScale);
            ActualDUTVariancePercent = ActualDUTVariancePercent.RoundLike(DUT.Min);
            AcceptableDUTVariancePercent = acceptableDUTVariancePercent;
        }

        public class Data : Structural
        {
            public ImmutableList<double> Readings { get; }
            
            public double Min { get; }
            public double Max { get; }
            public double Avg { get; }

            public UnitOfMeasure Unit { get; }

            public Option<uint> SensorCounts { get; }

            public Option<Reading> Pressure { get; }
            public Option<Reading> Temperature { get; }

            public override Object Structure => (Readings.Structural(), Min, Max, Avg, Unit);

            public Data(ImmutableList<Reading> readings, UnitOfMeasure unit, Option<Reading> pressure = default, Option<Reading> temperature = default, Option<uint> sensorCounts = default)
            {
                // Ensure data has items.
                if (!readings.Any())
                {
                    // An empty list is rejected, since min, max and average would be undefined.
                    throw new InvalidOperationException($"Must specify at least one reading.");
                }

                // Ensure all readings have the same info, so with same category and same unit.
                var firstReading = readings.First();
                // The first reading sets the rounding precision for min, max and average, and must
                // have a value.
                double refValue = firstReading.Value.RequireValue("Reading was missing value.");
                // Every reading must share the first reading's category and unit, compared
                // structurally.
                if (readings.Any(x => (Structural) x.Info != (Structural) firstReading.Info))
                {
                    throw new InvalidOperationException($"Readings must all have the same info.");
                }

                // Require readings to be of the expected type (currently only mass flow).
                if (readings.Any(x => x.Info.Statistic.Category != Category.MassFlow))
                {
                    throw new InvalidOperationException($"Only Mass Flow readings are supported.");
                }

                // Convert the readings to the target unit.
                readings = readings
                    .Select(x => UnitConversions.Convert(x, unit))
                    .ToImmutableList();

                // Save values.
                Readings = readings
                    .Select(x => x.Value.RequireValue("Reading was missing value."))
                    .ToImmutableList();
                (var min, var max, var avg) = NumUtil.MinMaxAvg(Readings);
                
                // Ensure min and max are the same magnitude (e.g., 800.555 and 800.554), so round the target unit.
                Min = min.RoundLike(refValue);
                Max = max.RoundLike(refValue);
                Avg = avg.RoundLike(refValue);

                Unit = unit;

                Pressure = pressure;
                Temperature = temperature;

                SensorCounts = sensorCounts;
            }

            /// <summary>
            /// A convenience constructor going from a MMA of Measurements to a MMA of Readings.
            /// </summary>
            public Data(ImmutableList<Measurement> measurements, UnitOfMeasure unit, Option<Reading> pressure = default, Option<Reading> temperature = default, Option<uint> sensorCounts = default)
                : this(measurements
                      .Select(x => x.ToReading()
                            .RequireValue("Measurement was not numeric."))
                      .ToImmutableList(), unit, pressure, temperature, sensorCounts)
            {
            }

            /// <summary>
            /// A convenience constructor going from a MMA only to a MMA of Readings only.
            /// </summary>
            public Data((double min, double max, double avg) mma, UnitOfMeasure unit, Option<Reading> pressure = default, Option<Reading> temperature = default, Option<uint> sensorCounts = default)
            {
                // This form has no individual readings; Convert and RoundMMALike rely on the empty
                // list to tell it apart.
                Readings = ImmutableList<double>.Empty;
                (Min, Max, Avg) = mma;
                Unit = unit;
                Pressure = pressure;
                Temperature = temperature;
                SensorCounts = sensorCounts;
            }

            /// <summary>
            /// Flow the device was expected to show, when the reading was taken against one.
            /// </summary>
            public Option<Reading> ExpectedFlow { get; }

            /// <summary>
            /// Data averaged on the device (BASIS): minimum, maximum and mean mass flow in the scale
            /// unit, with the temperature and sensor counts read in the same window.
            /// </summary>
            public Data((double min, double max, double mass) flow, UnitOfMeasure scaleRouting, Option<Reading> expectedFlow, Reading temperature, uint counts)
                : this((flow.min, flow.max, flow.mass), scaleRouting, Option<Reading>.None, Option.Some(temperature), Option.Some(counts))
            {
                ExpectedFlow = expectedFlow;
            }

            public Data Convert(UnitOfMeasure targetUnit)
            {
                double Convert(double value) => UnitConversions.Convert(value, Unit, targetUnit);

                // We may not have actual readings if this is an average that came from another readings set.
                if (!Readings.Any())
                {
                    // The pressure, temperature and sensor count travel over, except sensor
                    // counts, which are dropped by both branches.
                    return new Data((Convert(Min), Convert(Max), Convert(Avg)), targetUnit, Pressure, Temperature);
                }

                Reading GetReading(double x) => new Reading(new MeasurementInfo(Category.MassFlow, targetUnit.ID), Convert(x));
                return new Data(Readings.Select(GetReading).ToImmutableList(), targetUnit, Pressure, Temperature);
            }

            public Data RoundMMALike(double value)
            {
                // Only data without readings may be rounded this way, because data with readings
                // was rounded when built.
                if (Readings.Any()) { throw new InvalidOperationException("Rounding MMA directly is not supported when there are readings."); }
                return new Data((Min.RoundLike(value), Max.RoundLike(value), Avg.RoundLike(value)), Unit, Pressure, Temperature);
            }
        }
    }
}
