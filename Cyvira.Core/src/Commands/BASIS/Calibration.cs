/*
 * Takes one averaged calibration sample from a BASIS device and publishes it to
 * OnCalibrationDataRead subscribers before returning it. ReadData writes a target sample count,
 * waits about the averaging range, and then polls the device's sample counter until it matches. It
 * then reads min and max setpoint voltage, mass flow, temperature and sensor counts, and subtracts
 * an offset from the counts. That offset is Device.SensorOffset, which Tare refreshes, or the
 * device's offset register when SensorOffset is zero. The gain, linearity and multipoint queries
 * return fixed values, and gain and linearity writes throw.
 */
using System;
using System.Threading.Tasks;
using Cyvira.Core.Devices;
using System.Threading;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Cyvira.Core.Commands.CODA;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.Core.Data;
using Cyvira.Core.Data.Calibration;

namespace Cyvira.Core.Commands.BASIS
{
    public class Calibration : ICalibration
    {
        private readonly BASISDevice Device;

        public IObservable<CalibrationReading.Data> OnCalibrationDataRead => _onCalibrationDataRead;
        private Subject<CalibrationReading.Data> _onCalibrationDataRead = new Subject<CalibrationReading.Data>();

        public Calibration(BASISDevice device)
        {
            Device = device;
            ReadGain = new Query<double>(
                async () =>
                {
                    return await Task.FromResult(0.0);
                });
            ReadLinearity = new Query<int>(
                async () =>
                {
                    return await Task.FromResult(0);
                });
            HasMultiPoint = new Query<bool>(
                async () =>
                {
                    return await Task.FromResult(true);
                });
            // Pairs three fixed 4000 values with the firmware version taken from manufacture info.
            SensorHealth = new Query<SensorHealth>(
                async () =>
                {
                    var info = await Device.ManufactureInfo.Read.ResultOrRun();
                    return new SensorHealth(4000, 4000, 4000, info.Version);
                });
        }

        public async Task<CalibrationReading.Data> ReadData(TimeSpan range, CancellationToken token = default(CancellationToken))
        {
            if (range == TimeSpan.Zero) throw new InvalidOperationException("Averaging range must be positive");

            var massFlowStatistic = FeatureProperties.Statistics.Find(id: 5);
            UnitOfMeasure scaleUnit = await Device.Measurement.ReadDefaultUnit.ResultOrRun(massFlowStatistic);

            // Assumes one sample every 2.5 ms, with a floor of 10. For example, a 1 s range gives
            // 1000 / 2.5 = 400 samples, while a 20 ms range gives 8, which is raised to 10.
            int estSamples = (int)Math.Truncate(range.TotalMilliseconds / 2.5);
            if (estSamples < 10) estSamples = 10;  //Minimum number of samples.

            // The count is written first so the poll below can compare the device's counter at
            // 0x1006 against the same value.
            await Device.Write(0x1001, estSamples); //Address nToAverage for device.
            // Waits one sample period less than the range before the first poll. For a 1 s range
            // this is 997.5 ms.
            await Task.Delay(range.Subtract(TimeSpan.FromMilliseconds(2.5)));

            // Allows up to 30 extra polls 100 ms apart, so roughly 3 s beyond the range. A match
            // breaks out before numRetries is incremented, so a value of exactly 30 can only mean
            // every poll missed.
            int numRetries = 0;
            while (numRetries < 30)
            {
                int numSamplesTaken = await Device.ReadInteger(0x1006);
                if (numSamplesTaken == estSamples) break;

                await Task.Delay(100);
                numRetries++;
            }
            if (numRetries == 30) throw new InvalidOperationException("Failed to read average results within the allotted time");

            int rawMin = await Device.ReadInteger32Signed(0x1002); //Min closed loop setpoint voltage in mV.
            double minRaw = rawMin / 1000.0;  //Measured in mV.

            int rawMax = await Device.ReadInteger32Signed(0x1004); //Max close loop setpoint voltage in mV.
            double maxRaw = rawMax / 1000.0;

            int rawMass = await Device.ReadInteger32Signed(0x1008); //Mass flow in mg/s.
            double massRaw = rawMass / 1000.0;

            uint rawTemp = await Device.ReadIntegerUnsigned(0x1007); //Temperature in 0.01 degC.
            double tempRaw = rawTemp / 100.0;

            // Truncates toward zero at three decimals: 1.2345 becomes 1.234 and -1.2345 becomes
            // -1.234.
            double min = Math.Truncate(minRaw * 1000.0) / 1000.0;
            double max = Math.Truncate(maxRaw * 1000.0) / 1000.0;
            double mass = Math.Truncate(massRaw * 1000.0) / 1000.0;

            var rawCounts = await Device.ReadIntegerUnsigned(0x9000);

            // A SensorOffset of zero means no tare has stored an offset, so the device register is
            // read for each call instead.
            uint offsetCounts;
            if (Device.SensorOffset == 0)
                offsetCounts = await Device.ReadIntegerUnsigned(0x8304);
            else
                offsetCounts = Device.SensorOffset;

            // Clamps at zero because unsigned subtraction would wrap. With raw 100 and offset 150
            // the result is 0, not a value near 4.29 billion.
            uint counts = (rawCounts < offsetCounts) ? 0 : rawCounts - offsetCounts;

            var dataRead = new CalibrationReading.Data(
                flow: (min, max, mass),
                scaleRouting: scaleUnit,
                expectedFlow: Option<Reading>.None,
                temperature: new Reading(3, 2, tempRaw),
                counts: counts);

            // Subscribers are notified before the caller receives the result.
            _onCalibrationDataRead.OnNext(dataRead);
            return dataRead;
        }

        public async Task WriteTemperature(double calTempCelsius)
        {
            if (calTempCelsius < 0) throw new ArgumentOutOfRangeException("Calibration temperature must be a positive number");

            // Multiplies by 16 for four fractional bits and rounds. For example, 25.3 °C gives
            // 404.8, which rounds to 405. Values up to 4095.9375 fit in the ushort.
            ushort value = (ushort)Math.Round(calTempCelsius * 16.0);  //Convert celsius to 12.4 fixed-point format.

            // Factory mode is enabled before the register write, for every call.
            await Device.Registers.EnableFactoryMode();
            await Device.Write(0x8307, value); //0x8307 is the calibration temperature register.
        }

        /// <summary>
        /// Gain and linearity writes are not supported on this device and always throw.
        /// </summary>
        public Task WriteGain(CalibrationReading reading)
        {
            throw new NotImplementedException();
        }

        public Task<double> WriteReadGain(CalibrationReading reading)
        {
            throw new NotImplementedException();
        }

        public Task WriteLinearity(CalibrationReading reading)
        {
            throw new NotImplementedException();
        }

        public Task<int> WriteReadLinearity(CalibrationReading reading)
        {
            throw new NotImplementedException();
        }

        public Query<SensorHealth> SensorHealth { get; }

        public Query<double> ReadGain { get; }

        public Query<int> ReadLinearity { get; }

        public Query<bool> HasMultiPoint { get; }

        /// <summary>
        /// Sends a zero setpoint only when the device reports a setpoint source. Any exception,
        /// including one from reading the source, is swallowed, so the caller gets no signal of
        /// failure.
        /// </summary>
        public async Task TryZeroSetpoint()
        {
            try
            {
                var setpointSource = await Device.Control.ReadSetpointSource.ResultOrRun();
                if (setpointSource != SetpointSource.NoSetpoint)
                    await Device.Control.WriteReadSetpoint(0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// After the device tares, the offset register is cached in SensorOffset so later ReadData
        /// calls use it. If either step throws, the error is swallowed and the previous
        /// SensorOffset is kept.
        /// </summary>
        public async Task Tare()
        {
            try
            {
                await Device.Flow.Tare();
                Device.SensorOffset = await Device.ReadIntegerUnsigned(0x8304); //Read offset potentiometer.
            }
            catch
            {
            }
        }
    }
}
