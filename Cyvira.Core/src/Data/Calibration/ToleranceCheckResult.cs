/*
 * Checks one CalibrationReading at a test point against a tolerance built from
 * ToleranceCheckSettings. The constructor computes AcceptableVariation once. Variation and
 * InTolerance are derived on each access from the averages of the reading's DUT and Cal data.
 */
using System;

using Cyvira.Core.Util;

namespace Cyvira.Core.Data.Calibration
{
    public class ToleranceCheckResult : Structural
    {
        public double PointPercent { get; }
        public CalibrationReading Reading { get; }
        
        public double DUT => Reading.DUT.Avg;
        public double Cal => Reading.Cal.Avg;
        public double Variation => Math.Abs(DUT - Cal).RoundLike(DUT);

        public UnitOfMeasure Unit => Reading.Unit;

        public double AcceptableVariation { get; }
        public bool InTolerance => Variation <= AcceptableVariation;

        public override Object Structure => (PointPercent, Reading, AcceptableVariation);

        public ToleranceCheckResult(double pointPercent, CalibrationReading reading, ToleranceCheckSettings settings)
        {
            PointPercent = pointPercent;
            Reading = reading;

            // Both parts are percentages. For example, DUTFullScale 100 with ToleranceFSPercent 1
            // gives 1.0, and a DUT average of 50 with ToleranceReadingPercent 2 gives 1.0. Add
            // then yields 2.0 and Max yields 1.0.
            var fsTolerance = Reading.DUTFullScale * settings.ToleranceFSPercent / 100.0;
            var readingTolerance = DUT * settings.ToleranceReadingPercent / 100.0;
            double calculatedTolerance;
            switch (settings.ToleranceMode)
            {
                case ToleranceMode.Add:
                    calculatedTolerance = fsTolerance + readingTolerance;
                    break;

                case ToleranceMode.Max:
                    calculatedTolerance = Math.Max(fsTolerance, readingTolerance);
                    break;

                default:
                    // Any ToleranceMode value other than Add or Max fails construction.
                    throw new Exception($"Unexpected Tolerance Mode ({settings.ToleranceMode}).");
            }
            // This is rounded with RoundLike(DUT), the same way Variation is, before InTolerance
            // compares the two.
            AcceptableVariation = calculatedTolerance.RoundLike(DUT);
        }
    }
}
