/*
 * Reads and writes flow-related settings of a CODA device as cached queries over its numbered
 * float registers. Each full-scale query pairs a register value with the default unit of its flow
 * statistic. ReadFullScale chooses among those queries by asking the device which variable it
 * controls. Flow averaging is stored on the device as a filter coefficient and is converted here
 * to and from a whole-number averaging value.
 */
using System;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using static Cyvira.Core.Data.FeatureProperties;

namespace Cyvira.Core.Commands.CODA
{
    public class Flow
    {
        #region Properties
        private readonly CODADevice Device;

        public Query<Reading> ReadFullScale { get; }
        public Query<Reading> ReadMassFullScale { get; }
        public Query<Reading> ReadVolumetricFullScale { get; }
        public Query<Reading> ReadStdVolumetricFullScale { get; }

        public Query<Reading> ReadFlowAveraging { get; }
        #endregion

        public Flow(CODADevice device)
        {
            Device = device;

            // Each full-scale query makes two device round trips in order: first the unit lookup
            // for its statistic, then the register read. An exception from either one propagates
            // out of the lambda.
            ReadMassFullScale = new Query<Reading>(async () =>
            {
                var unit = await Device.Measurement.ReadDefaultUnit.Run(Statistics.Find(Statistics.ID.CODAMassFlow));
                var read = await Device.ReadFloat(1106);
                // Formatting the float with the invariant culture and parsing it back gives a
                // double that carries the float's printed digits, so 0.1f becomes 0.1 rather than
                // the widened 0.100000001490116.
                var converted = double.Parse(read.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
                return new Reading(Statistics.ID.CODAMassFlow, unit.ID, converted);
            });

            ReadVolumetricFullScale = new Query<Reading>(async () =>
            {
                var unit = await Device.Measurement.ReadDefaultUnit.Run(Statistics.Find(Statistics.ID.CODAVolFlow));
                var read = await Device.ReadFloat(1114);
                var converted = double.Parse(read.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
                return new Reading(Statistics.ID.CODAVolFlow, unit.ID, converted);
            });

            ReadStdVolumetricFullScale = new Query<Reading>(async () =>
            {
                var unit = await Device.Measurement.ReadDefaultUnit.Run(Statistics.Find(Statistics.ID.CODAStdVolFlow));
                var read = await Device.ReadFloat(1118);
                var converted = double.Parse(read.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
                return new Reading(Statistics.ID.CODAStdVolFlow, unit.ID, converted);
            });

            ReadFlowAveraging = new Query<Reading>(async () =>
            {
                var number = await Device.ReadFloat(1110);
                // Inverts the coefficient written by WriteFlowAveraging: a stored 0.632 gives -20
                // / ln(0.368) ≈ 20. A coefficient of 1 makes the log negative infinity, so the
                // result is 0.
                var converted = (int)Math.Round(-20.0 / Math.Log(1 - number));
                return new Reading(new MeasurementInfo(69, 3), (double)converted);
            });

            ReadFullScale = new Query<Reading>(async () =>
            {
                // The control variable decides which full-scale register applies; when the device
                // reports no control variable, the mass-flow full scale is used.
                var control = await Device.Control.ReadType.Run(3);
                if (control.HasControl(out var type))
                {
                    switch (type.ID)
                    {
                        case 995: // Mass Flow
                            return await ReadMassFullScale.Run(3);
                        case 996: // Volumetric Flow
                            return await ReadVolumetricFullScale.Run(3);
                        case 998: // Std Volumetric Flow
                            return await ReadStdVolumetricFullScale.Run(3);
                        // This statistic has no register read here and is always reported as a
                        // fixed 100.0.
                        case 45:
                            return new Reading(new MeasurementInfo(45, 63), 100.0);
                        default:
                            throw new Exception("Failed to read full scale: unexpected control variable statistic");
                    }
                }
                return await ReadMassFullScale.Run(3);
            });
        }

        public async Task WriteFlowAveraging(int newAvg)
        {
            // Computes the coefficient 1 - e^(-20/n), the inverse of the read conversion: n = 20
            // gives 1 - e^-1 ≈ 0.632. Because -20.0f / n is float division, n = 0 yields negative
            // infinity and sends 1.
            var toSend = (float)(1 - Math.Exp(-20.0f / newAvg));
            await Device.WriteFloat(1110, toSend);
        }

        public async Task Refresh()
        {
            // Only ReadFullScale is refreshed; the other queries are not refreshed directly by
            // this method.
            await ReadFullScale.Refresh();
        }
    }
}
