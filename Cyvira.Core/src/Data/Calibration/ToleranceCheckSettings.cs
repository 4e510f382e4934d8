/*
 * Immutable options for a tolerance check. It repeats the fields of CalibrationSettings and adds
 * ToleranceFSPercent, ToleranceReadingPercent, ToleranceMode and the list of test points in
 * PointsPercent. ToleranceCheckResult reads the two percentages and the mode to build the
 * acceptable variation for each point.
 */
using System;
using System.Collections.Immutable;

using Cyvira.Core.Util;

namespace Cyvira.Core.Data.Calibration
{
    public class ToleranceCheckSettings : Structural
    {
        public TimeSpan IntegrationTime { get; }
        public double AcceptableVariancePercent { get; }
        public Boolean AutoControlDevice { get; }
        public Boolean AutoControlPreferDUT { get; }
        public TimeSpan AutoControlWaitTime { get; }
        /// <summary>
        /// Percent of the reading's DUTFullScale. A value of 1 means 1 %, and ToleranceCheckResult
        /// divides it by 100.
        /// </summary>
        public double ToleranceFSPercent { get; }
        /// <summary>
        /// Percent of the DUT average at the point, also divided by 100 in ToleranceCheckResult.
        /// </summary>
        public double ToleranceReadingPercent { get; }
        /// <summary>
        /// ToleranceCheckResult handles only Add and Max. Any other value makes its constructor
        /// throw.
        /// </summary>
        public ToleranceMode ToleranceMode { get; }
        /// <summary>
        /// The list is stored as given, with no checks for emptiness, duplicates or range.
        /// </summary>
        public ImmutableList<double> PointsPercent { get; }
        public CalMeasMode CalMeasMode { get; }
        public Boolean ZeroDUTFirst { get; }
        public TimeSpan ZeroDelay { get; }

        /// <summary>
        /// Structure is a tuple of seven values plus a nested tuple of the other five.
        /// PointsPercent is wrapped with Structural() there.
        /// </summary>
        public override Object Structure => (IntegrationTime, AcceptableVariancePercent, AutoControlDevice, AutoControlPreferDUT, AutoControlWaitTime, ToleranceFSPercent, ToleranceReadingPercent, (ToleranceMode, PointsPercent.Structural(), CalMeasMode, ZeroDUTFirst, ZeroDelay));

        public ToleranceCheckSettings(TimeSpan integrationTime,
                                      double acceptableVariancePercent,
                                      Boolean autoControlDevice,
                                      Boolean autoControlPreferDUT,
                                      TimeSpan autoControlWaitTime,
                                      double toleranceFSPercent,
                                      double toleranceReadingPercent,
                                      ToleranceMode toleranceMode,
                                      ImmutableList<double> pointsPercent,
                                      CalMeasMode calMeasMode,
                                      Boolean zeroCalFirst,
                                      TimeSpan zeroDelay)
        {
            IntegrationTime = integrationTime;
            AcceptableVariancePercent = acceptableVariancePercent;
            AutoControlDevice = autoControlDevice;
            AutoControlPreferDUT = autoControlPreferDUT;
            AutoControlWaitTime = autoControlWaitTime;
            ToleranceFSPercent = toleranceFSPercent;
            ToleranceReadingPercent = toleranceReadingPercent;
            ToleranceMode = toleranceMode;
            PointsPercent = pointsPercent;
            CalMeasMode = calMeasMode;
            // As in CalibrationSettings, zeroCalFirst is stored in ZeroDUTFirst.
            ZeroDUTFirst = zeroCalFirst;
            ZeroDelay = zeroDelay;
        }
    }
}
