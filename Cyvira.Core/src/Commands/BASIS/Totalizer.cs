/*
 * Reads and writes a BASIS device's totalizer settings through holding registers. Two queries hold
 * the batch size and the limit mode, and Refresh reruns them in that order. SetBatchSize reruns
 * the batch query after writing, so the query's result matches the device.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;

namespace Cyvira.Core.Commands.BASIS
{
    /// <summary>
    /// BASIS totalizer: batch size (whole units of the totalizer statistic 9, as in the data frame), limit
    /// mode and reset, all through holding registers.
    /// </summary>
    public class Totalizer : ICommandGroup
    {
        private readonly BASISDevice Device;

        public Query<Data.Measurement> ReadBatchSize { get; }

        public Query<BasisTotalizerLimitMode> ReadLimitMode { get; }

        public Totalizer(BASISDevice device)
        {
            Device = device;

            // The batch size is reported in the device's default unit for the total-mass
            // statistic. For example, a raw register value of 1500 becomes the double 1500 with
            // the text "1500", formatted in the invariant culture.
            ReadBatchSize = new Query<Data.Measurement>(async () =>
            {
                var statistic = FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.TotalMass);
                var unit = await Device.Measurement.ReadDefaultUnit.ResultOrRun(statistic);
                uint batch = await Device.ReadInteger32Unsigned(RegisterID.TOTALIZER_BATCH);
                return new Data.Measurement(new MeasurementInfo(statistic, unit), typeof(double), Option.Some((double)batch), batch.ToString(CultureInfo.InvariantCulture));
            });

            ReadLimitMode = new Query<BasisTotalizerLimitMode>(async () =>
            {
                int raw = await Device.ReadInteger(RegisterID.TOTALIZER_LIMIT_MODE);
                // A register value with no matching enum member throws rather than produce an
                // undefined enum value.
                if (!Enum.IsDefined(typeof(BasisTotalizerLimitMode), raw))
                {
                    throw new Exception($"Unexpected totalizer limit mode ({raw}).");
                }
                return (BasisTotalizerLimitMode)raw;
            });
        }

        public async Task Refresh()
        {
            await ReadBatchSize.Refresh();
            await ReadLimitMode.Refresh();
        }

        /// <summary>
        /// Writes the batch size (0 turns the batch off) and reads it back.
        /// </summary>
        public async Task SetBatchSize(double value)
        {
            // NaN fails the Truncate test, since NaN never equals itself, and 12.5 fails it
            // because Truncate gives 12. The values 0 and 4294967295 both pass.
            if (value < 0 || value > uint.MaxValue || Math.Truncate(value) != value)
            {
                throw new Exception("Batch size must be a whole non-negative integer.");
            }

            await Device.WriteInteger32Unsigned(RegisterID.TOTALIZER_BATCH, (uint)value);
            await ReadBatchSize.Run();
        }

        public async Task WriteLimitMode(BasisTotalizerLimitMode value)
        {
            await Device.Write(RegisterID.TOTALIZER_LIMIT_MODE, (int)value);
        }

        public async Task Reset()
        {
            // Reset writes 1 to the reset register and reads nothing back.
            await Device.Write(RegisterID.TOTALIZER_RESET, 1);
        }
    }
}
