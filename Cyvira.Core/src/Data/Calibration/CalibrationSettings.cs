/*
 * Immutable holder for the options of a calibration run: integration time, acceptable variance
 * percent, automatic device control with its DUT preference and wait time, measurement mode, and
 * whether to zero first with its delay. Structure exposes all eight properties as one tuple for
 * the Structural base.
 */
using System;

using Cyvira.Core.Util;

namespace Cyvira.Core.Data.Calibration
{
    public class CalibrationSettings : Structural
    {
        public TimeSpan IntegrationTime { get; }
        public double AcceptableVariancePercent { get; }
        public Boolean AutoControlDevice { get; }
        public Boolean AutoControlPreferDUT { get; }
        public TimeSpan AutoControlWaitTime { get; }
        public CalMeasMode CalMeasMode { get; }
        public Boolean ZeroDUTFirst { get; }
        public TimeSpan ZeroDelay { get; }

        public override Object Structure => (IntegrationTime, AcceptableVariancePercent, AutoControlDevice, AutoControlPreferDUT, AutoControlWaitTime, CalMeasMode, ZeroDUTFirst, ZeroDelay);

        public CalibrationSettings(TimeSpan integrationTime,
                                   double acceptableVariancePercent,
                                   Boolean autoControlDevice,
                                   Boolean autoControlPreferDUT,
                                   TimeSpan waitTime,
                                   CalMeasMode calMeasMode,
                                   Boolean zeroCalFirst,
                                   TimeSpan zeroDelay)
        {
            IntegrationTime = integrationTime;
            AcceptableVariancePercent = acceptableVariancePercent;
            AutoControlDevice = autoControlDevice;
            AutoControlPreferDUT = autoControlPreferDUT;
            // The constructor parameter waitTime is stored in AutoControlWaitTime.
            AutoControlWaitTime = waitTime;
            CalMeasMode = calMeasMode;
            // The parameter zeroCalFirst is stored in ZeroDUTFirst, so callers using named
            // arguments must use zeroCalFirst.
            ZeroDUTFirst = zeroCalFirst;
            ZeroDelay = zeroDelay;
        }
    }
}
