/*
 * Reads and writes a flow device's gain and linearity registers, collects calibration data, and
 * runs tolerance checks and full calibrations against a calibrator through caller-supplied
 * control, read, zero and tare delegates. The static helpers stop any devices that are currently
 * polling and restart them in finally blocks. They also return the setpoint to zero afterwards, so
 * a failed run still leaves polling and setpoint restored. BASIS devices get their settings
 * captured first and written back at the end, and their calibration ends by writing a 3000-entry
 * fitting table built from zero-corrected readings. Other devices are calibrated with a gain step
 * at 25 and a linearity step at 100. ReadData pushes each result to OnCalibrationDataRead before
 * returning it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Data.Calibration;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using MathNet.Numerics;
using MathNet.Numerics.Interpolation;
using Reading = Cyvira.Core.Data.Reading;

namespace Cyvira.Core.Commands
{
    /// <inheritdoc />
    public partial class Calibration : ICalibration
    {
        /// <summary>
        /// Each ReadData result is pushed here; as a plain Subject it keeps no history, so
        /// subscribers see only data read after they subscribe.
        /// </summary>
        private Subject<CalibrationReading.Data> _onCalibrationDataRead = new Subject<CalibrationReading.Data>();
        /// <inheritdoc />
        public IObservable<CalibrationReading.Data> OnCalibrationDataRead => _onCalibrationDataRead;
        /// <summary>
        /// Target of every instance register, measurement, pressure and control call in this class.
        /// </summary>
        private readonly Device Device;

        /// <summary>
        /// The gain register stores (gain - 0.5) * 65536, so a raw 32768 decodes to 32768 / 65536 +
        /// 0.5 = 1.0. The same divisor splits fitting gains into bytes in convertToFittingData.
        /// </summary>
        private const double GainCounts = 65536;
        /// <summary>
        /// Offset added after decoding and subtracted before encoding the gain, which lets the
        /// register's zero stand for a gain of 0.5.
        /// </summary>
        private const double GainOffset = 0.5;
        /// <summary>
        /// Scale that WriteLinearity uses to turn a fraction of full scale into standard counts,
        /// e.g. 50 of a 100 full scale gives 12800.
        /// </summary>
        private const double SettingsKnobScale = 25600;
        /// <summary>
        /// Standard counts at quarter scale, 6400 * 4 = 25600, where the linearity correction is
        /// compared against the full-scale point.
        /// </summary>
        private const double QuarterScaleSTDCounts = 6400;
        /// <summary>
        /// LinearityGain and LinScale are divisors that turn a change in linearity counts into a
        /// relative correction term.
        /// </summary>
        private const double LinearityGain = 131072;
        private const double LinScale = 1.2344;
        /// <summary>
        /// Fixed number of refinement passes in WriteLinearity; the loop does not test for
        /// convergence and exits only after this many passes.
        /// </summary>
        private const int MaxLinearityIterations = 10;
        /// <inheritdoc />
        public Query<double> ReadGain { get; }

        /// <inheritdoc />
        public Query<int> ReadLinearity { get; }

        /// <inheritdoc />
        public Query<bool> HasMultiPoint { get; }

        /// <inheritdoc />
        public Query<SensorHealth> SensorHealth { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Calibration" /> class.
        /// </summary>
        /// <param name="device">The device.</param>
        public Calibration(Device device)
        {
            Device = device;

            // Decodes the raw gain register to a multiplier, e.g. raw 49152 gives 49152 / 65536 +
            // 0.5 = 1.25.
            ReadGain = new Query<double>(async () => (await Device.Registers.Read.Run(26, 3)).Value / GainCounts + GainOffset);

            // Returns the raw linearity register value with no scaling, unlike ReadGain.
            ReadLinearity = new Query<int>(async () => (await Device.Registers.Read.Run(43, 3)).Value);

            HasMultiPoint = new Query<bool>(async () =>
            {
                // Option.Try turns a failed read into an empty option, so a device without this
                // register reports no multipoint support instead of throwing.
                var hasMultiCal = await Option.Try(async () => await Device.Registers.Read.ResultOrRun(Register.AdditionalDisplayConfiguration, 3));
                if (!hasMultiCal.HasValue(out var z))
                {
                    return false;
                }

                // Multipoint is reported only when the 256 mask is enabled and the 32768 mask is
                // not.
                return RegisterUtil.BitsEnabled(z, 256) && !RegisterUtil.BitsEnabled(z, 32768);
            });

            SensorHealth = new Query<SensorHealth>(async () =>
            {
                // Registers 9, 10 and 11 are read one after another and passed in that order as
                // sensor, optics and board age, alongside the manufacture version.
                var sensorAge = (await Device.Registers.Read.Run(9, 3)).Value;
                var opticsAge = (await Device.Registers.Read.Run(10, 3)).Value;
                var boardAge = (await Device.Registers.Read.Run(11, 3)).Value;
                var manufacture = await Device.ManufactureInfo.Read.ResultOrRun(3);

                return new SensorHealth(sensorAge, opticsAge, boardAge, manufacture.Version);
            });
        }
        /// <summary>
        /// Writes the gain.
        /// </summary>
        /// <param name="reading">The reading.</param>
        public async Task WriteGain(CalibrationReading reading)
        {
            // The current decoded gain is scaled by how far the DUT reads from the calibrator.
            // Example: gain 1.0, Cal avg 101, DUT avg 100 gives 1.01, then (1.01 - 0.5) * 65536 =
            // 33423.36, and the int cast truncates that to 33423.
            var readGainOriginal = await ReadGain.Run(3);
            var gain = (int)((readGainOriginal * (reading.Cal.Avg / reading.DUT.Avg) - GainOffset) * GainCounts);
            // The write passes the default token, so this step cannot be cancelled once started.
            await Device.Registers.Write(new Register(26, gain), default);
        }
        /// <summary>
        /// Writes the then read gain.
        /// </summary>
        /// <param name="reading">The reading.</param>
        /// <returns></returns>
        public async Task<double> WriteReadGain(CalibrationReading reading)
        {
            await WriteGain(reading);
            // Reads the register back so the caller gets the value the device actually stored,
            // after encoding and truncation.
            return await ReadGain.Run(3);
        }
        /// <summary>
        /// Writes the linearity.
        /// </summary>
        /// <param name="reading">The reading.</param>
        public async Task WriteLinearity(CalibrationReading reading)
        {
            // Raw gain counts are read instead of ReadGain because the final gain formula below
            // works in register counts, not in the decoded multiplier.
            var gainCounts = (await Device.Registers.Read.Run(26, 3)).Value;
            var linearityCounts = await ReadLinearity.Run(3);

            // Calculate the slope error
            var indicatedFSSTD = reading.DUT.Avg * SettingsKnobScale / reading.DUTFullScale;
            var actualFSSTD = reading.Cal.Avg * SettingsKnobScale / reading.DUTFullScale;
            // Both values share the same SettingsKnobScale / DUTFullScale factor, so this ratio
            // equals DUT.Avg / Cal.Avg. For example DUT 102 and Cal 100 give 1.02 and a slopeErr
            // of 0.02.
            var slopeStdError = indicatedFSSTD / actualFSSTD;
            var slopeErr = slopeStdError - 1.0;

            // Iterative Newton Rhapson
            // Determine new linearity by solving for the common slope error at xQuarterScale, and xFullScale
            var linearity = linearityCounts - slopeErr * linearityCounts;

            // Corrected output at quarter scale. When linearity equals the current counts the
            // bracket reduces to linearityCounts, and the result stays 6400.
            var linearityCorrQuar = QuarterScaleSTDCounts * (linearityCounts + QuarterScaleSTDCounts * (linearity - linearityCounts) / LinearityGain / LinScale) / linearityCounts;
            var linearityCorrFS = indicatedFSSTD * (linearityCounts + indicatedFSSTD * (linearity - linearityCounts) / LinearityGain / LinScale) / linearityCounts; // Linearity correction at FullScale

            // Determine if the slope error between Quarter and FS is the same
            var corrSlopeQuar = linearityCorrQuar / QuarterScaleSTDCounts;
            // The full-scale slope divides by the actual standard counts, while the quarter slope
            // divides by its own nominal counts. Their difference relative to the quarter slope is
            // the linearity error used in the loop.
            var corrSlopeFS = linearityCorrFS / actualFSSTD;
            // Each pass rescales the linearity's distance from the current counts by |slopeErr| /
            // |linErr - slopeErr|. It then recomputes both corrected points so the next pass uses
            // updated slopes.
            NumUtil.Times(MaxLinearityIterations, () =>
            {
                var linErr = (corrSlopeFS - corrSlopeQuar) / corrSlopeQuar;

                linearity = linearityCounts + Math.Abs(slopeErr) / Math.Abs(linErr - slopeErr) * (linearity - linearityCounts);

                linearityCorrQuar = QuarterScaleSTDCounts * (linearityCounts + QuarterScaleSTDCounts * (linearity - linearityCounts) / LinearityGain / LinScale) / linearityCounts;
                linearityCorrFS = indicatedFSSTD * (linearityCounts + indicatedFSSTD * (linearity - linearityCounts) / LinearityGain / LinScale) / linearityCounts;

                corrSlopeQuar = linearityCorrQuar / QuarterScaleSTDCounts;
                corrSlopeFS = linearityCorrFS / actualFSSTD;
            });
            // Gain is re-derived so the corrected full-scale output matches the actual standard
            // counts. Both gain and linearity counts enter the formula as one combined term.
            var newGainCounts = (int)((gainCounts + linearityCounts) * actualFSSTD / linearityCorrFS - linearityCounts);

            // The cast drops the fractional part, so the stored linearity is the iterate truncated
            // toward zero.
            var newLinearityCounts = (int)linearity;

            // Gain is written before linearity, and both writes use the default token.
            await Device.Registers.Write(new Register(26, newGainCounts), default);
            await Device.Registers.Write(new Register(43, newLinearityCounts), default);
        }
        /// <summary>
        /// Writes the then read linearity.
        /// </summary>
        /// <param name="reading">The reading.</param>
        /// <returns></returns>
        public async Task<int> WriteReadLinearity(CalibrationReading reading)
        {
            await WriteLinearity(reading);
            // The gain read result is discarded; only the linearity read back is returned.
            await ReadGain.Run(3);
            return await ReadLinearity.Run(3);
        }

        /// <inheritdoc />
        public async Task<CalibrationReading.Data> ReadData(TimeSpan range, CancellationToken token = default)
        {
            // The default unit of statistic 5 is resolved first, because the range read below must
            // request that same unit ID.
            var scaleUnit = await Device.Measurement.ReadDefaultUnit.ResultOrRun(FeatureProperties.Statistics.Find(5), 3);

            // Samples statistic 5 over the given time span; each sample is a list of values, and
            // only its first entry is kept as the mass flow series.
            var readings = await Device.Measurement.ReadRange(new MeasurementInfo[] { new MeasurementInfo(5, scaleUnit.ID) }.ToImmutableList(), range, token);

            var massFlow = readings.Select(x => x.First()).ToImmutableList();

            // A single read of statistics 2, 6, 7 and 3; the indices below rely on this order to
            // pick absolute, gauge and differential pressure and temperature.
            var infos = new MeasurementInfo[] { new MeasurementInfo(2), new MeasurementInfo(6), new MeasurementInfo(7), new MeasurementInfo(3) }.ToImmutableList();
            var measurements = await Device.Measurement.Read.Run(infos, 3);

            var absPressure = measurements[0].ToReading();
            var gaugePressure = measurements[1].ToReading();
            var diffPressure = measurements[2].ToReading();
            var temperature = measurements[3].ToReading();

            var pressureSensor = await Device.Pressure.ReadSensorType.ResultOrRun(3);
            // Only the pressure matching the device's sensor type is kept; an unknown type throws,
            // so nothing is published for that read.
            var pressure = pressureSensor switch
            {
                PressureSensorType.Absolute => absPressure,
                PressureSensorType.Gauge => gaugePressure,
                PressureSensorType.Differential => diffPressure,
                _ => throw new Exception($"Unexpected pressure sensor type ({pressureSensor}).")
            };

            var data = new CalibrationReading.Data(massFlow, scaleUnit, pressure, temperature);
            // Subscribers are notified before the caller receives the same instance.
            _onCalibrationDataRead.OnNext(data);
            return data;
        }

        /// <inheritdoc />
        public async Task TryZeroSetpoint()
        {
            // Try to set the setpoint to zero
            try
            {
                // Devices without control are skipped, and any failure in reading or writing is
                // swallowed. The helpers' finally blocks call this, so it cannot throw there.
                var controlType = await Device.Control.ReadType.ResultOrRun(3);
                if (!controlType.HasControl(out _))
                {
                    return;
                }

                await Device.Control.WriteReadSetpoint(0);
            }
            catch
            {
                // ignored
            }
        }
        /// <inheritdoc />
        public async Task Tare()
        {
            try
            {
                // Tare failures are swallowed, so a caller's sequence continues even when the
                // device rejects the tare.
                await Device.Flow.Tare();
            }
            catch
            {
                // ignored
            }
        }

        /// <inheritdoc />
        public static IObservable<ToleranceCheckResult> ToleranceCheckHelper(ToleranceCheckSettings settings, Func<double, Task> control, Func<Task<CalibrationReading>> readData, Func<Task> zeroSetpoint, Option<ImmutableList<IDevice>> devices, CancellationToken token, IDevice dut)
        {
            // The work runs once per subscription. Each tolerance point emits one result, and an
            // exception or cancellation ends the sequence with OnError after the finally block has
            // restored the device.
            return Observable.Create<ToleranceCheckResult>(async observer =>
            {
                // Device calTable prepared for sub-flow (if necessary)
                var calTable = Option<List<Basis2CalibrationFittingData>>.None;

                // Only devices polling at the start are stopped, so only those are restarted at
                // the end; with no devices the list is empty.
                var pollingDevices = devices.Match(() => ImmutableList<IDevice>.Empty, xs => xs.Where(x => x.IsPolling).ToImmutableList());

                // Original device settings, restored afterwards
                Option<double> originalValveDrive = Option<double>.None;
                Option<bool> originalAutoTareState = Option<bool>.None;
                Option<SetpointSource> originalSetpointSource = Option<SetpointSource>.None;
                Option<Data.Reading> deviceFS = Option<Data.Reading>.None;
                // Any point above 100 percent lies beyond the DUT full scale and needs either the
                // fitted table or a temporary upscale.
                var hasOverrangedTolerancePoints = settings.PointsPercent.Any(z => z > 100);
                // Set on the first over-range point when the DUT controls. It stays true for the
                // remaining points and decides whether the original scale is restored.
                var upscaled = false;

                // Holding the temperature constant for every point, take a reading on each measurement.
                try
                {
                    // Polling is stopped in parallel before any device setting is touched, and
                    // restarted in the finally block.
                    await Task.WhenAll(pollingDevices.Select(x => x.StopPolling()));

                    // Settings are captured and changed only for BASIS DUTs; other DUTs go
                    // straight to the point loop.
                    if (dut is BASISDevice device)
                    {
                        // Set some initial values
                        var vdsp = await device.Control.ReadValveDriveSetpoint.Run(3);
                        // The original valve drive is kept only when the read returned a value, so
                        // the finally block restores only what was actually read.
                        if (vdsp.Value.HasValue(out var dblVDSP))
                        {
                            originalValveDrive = dblVDSP;
                        }

                        // Read device values
                        originalAutoTareState = await device.Tare.ReadAutoTare.Run(3);
                        originalSetpointSource = await device.Control.ReadSetpointSource.Run(3);
                        // The DUT counts as a controller only when a setpoint source was read and
                        // it is not NoSetpoint.
                        var isController = originalSetpointSource.HasValue(out var obj1) && obj1 != SetpointSource.NoSetpoint;
                        deviceFS = await device.Measurement.ReadMassFlowScale();

                        // A missing full scale aborts the check here; the finally block still
                        // restores the settings captured so far.
                        if (!deviceFS.HasValue(out var deviceFSReading) || !deviceFSReading.Value.HasValue(out var deviceFSValue)) throw new InvalidDataException("Missing device full scale reading");

                        // Auto tare stays off for the whole check and is written back to its
                        // original state in the finally block.
                        await device.Tare.WriteAutoTare(false);

                        // This is complex logic, yet we cannot simplify.
                        if (hasOverrangedTolerancePoints && !settings.AutoControlPreferDUT)
                        {
                            // The fitted table is fetched only when over-range points exist and
                            // the calibrator controls, the one case where countsToReading is used.
                            var fitted = await device.GetFittedCalData(token);
                            calTable = fitted;
                        }

                        if (isController)
                        {
                            // Switching to front panel lets the zero and valve drive writes below
                            // take effect on a controller.
                            await device.Control.WriteSetpointSource(SetpointSource.FrontPanel);
                        }

                        token.ThrowIfCancellationRequested();

                        await zeroSetpoint();
                        // Zeroing is followed by a fixed 5 s wait, and a controller's valve is
                        // then held at 100% for 10 s before points are taken.
                        await Task.Delay(5000);

                        token.ThrowIfCancellationRequested();

                        if (isController)
                        {
                            await device.Control.SetValveDriveSetpoint(100, true);
                            await Task.Delay(10000);
                        }
                    }

                    /// <summary>
                    /// Converts from counts to <see cref="Data.Reading" /> for the specified flow.
                    /// </summary>
                    /// <param name="flowCounts">The flow in flow counts.</param>
                    /// <returns></returns>
                    async Task<Data.Reading> countsToReading(double flowCounts)
                    {
                        // Needs the table fetched above and a BASIS DUT; the table holds entries
                        // at multiples of 8 sensor counts, looked up by SensorCount.
                        if (!calTable.HasValue(out var fittingData)) throw new InvalidDataException("Missing calibration table");
                        if (!(dut is BASISDevice basis)) throw new InvalidDataException("DUT is not a BASIS device");

                        // Counts are floored; an exact multiple of 8 returns its table entry
                        // directly, and First throws if that count is missing.
                        var offsetCounts = (int)Math.Floor(flowCounts);
                        var remainder = offsetCounts % 8;

                        var dutUnit = await basis.Measurement.ReadDefaultUnit.ResultOrRun(FeatureProperties.Statistics.Find(5), 3);

                        if (remainder == 0)
                        {
                            ICalibrationFittingData value = fittingData.First(x => x.SensorCount == offsetCounts);
                            return new Data.Reading(5, dutUnit.ID, value.ToReading);
                        }

                        // Other counts interpolate between the neighbouring entries. Example: 1013
                        // has remainder 5, so it uses 1008 and 1016, and the interpolated value is
                        // truncated to three decimals.
                        var lowerCount = offsetCounts - remainder;
                        var upperCount = lowerCount + 8;

                        ICalibrationFittingData lower = fittingData.First(x => x.SensorCount == lowerCount);
                        ICalibrationFittingData upper = fittingData.First(x => x.SensorCount == upperCount);

                        var dblLow = lower.ToReading;
                        var dblHigh = upper.ToReading;
                        // This middle step may be unnecessary.
                        var rounded = Math.Truncate(linearInterpolate(new CartesianPoint(lowerCount, dblLow), new CartesianPoint(upperCount, dblHigh), offsetCounts) * 1000) / 1000;

                        return new Data.Reading(5, dutUnit.ID, rounded);
                    };

                    // Points are run in the order given in settings; each one is cancellable
                    // before it is commanded.
                    foreach (var point in settings.PointsPercent)
                    {
                        token.ThrowIfCancellationRequested();

                        // This is more complex logic.
                        if (dut is BASISDevice && settings.AutoControlPreferDUT && point > 100 && !upscaled)
                        {
                            // The first over-range point under DUT control doubles the DUT's
                            // fitted table and scale once for the rest of the run; the finally
                            // block undoes both.
                            var rescaled = await ((BASISDevice)dut).GetRescaledCalData(token, 2d);
                            await ((BASISDevice)dut).SetFittedCalData(rescaled, null);
                            await ((BASISDevice)dut).RescaleTemporarily(2d);

                            // Once upscaled, each commanded point is halved, e.g. 150 becomes 75
                            // of the doubled scale.
                            upscaled = true;
                        }

                        // If the point exceeds the DUT full scale, we'll need to rescale it.
                        await control(upscaled ? point / 2d : point);
                        // When the calibrator controls, the DUT valve drive is held at 90% for
                        // every point.
                        if (dut is BASISDevice && !settings.AutoControlPreferDUT)
                        {
                            // Opening exhaust valve to avoid overflows on tolerance check
                            await ((BASISDevice)dut).Control.SetValveDriveSetpoint(90, true);
                        }

                        var reading = await readData();
                        Option<uint> sc;
                        // Add some help in case this could not be detected.
                        if (dut is BASISDevice && !upscaled && point > 100 && (sc = reading.DUT.SensorCounts).HasValue(out var intSensorCounts) && deviceFS.HasValue(out var deviceFullScale))
                        {
                            // An over-range point without upscaling is under calibrator control,
                            // so calTable was fetched above. The DUT value is recomputed from its
                            // sensor counts through the table and rounded with NumUtil.RoundLike
                            // against the calibrator average.
                            var rd = await countsToReading(intSensorCounts);
                            var newRd = new Data.Reading(rd.Info, rd.Value.HasValue(out var rdv) ? NumUtil.RoundLike(rdv, reading.Cal.Avg, 3) : rd.Value);

                            // The replacement DUT data holds only the recomputed reading, its unit
                            // and sensor counts, with empty pressure and temperature; the
                            // calibrator side is kept unchanged.
                            var newReading = new CalibrationReading(reading.CalStandard, new CalibrationReading.Data(ImmutableList.ToImmutableList(new[] { newRd }), reading.Unit, Option<Data.Reading>.None, Option<Data.Reading>.None, sc), reading.Cal, deviceFullScale, settings.AcceptableVariancePercent);
                            var result = new ToleranceCheckResult(point, newReading, settings);
                            observer.OnNext(result);
                        }
                        else
                        {
                            // Points within full scale, upscaled points and non-BASIS DUTs report
                            // the reading as taken.
                            var result = new ToleranceCheckResult(point, reading, settings);
                            observer.OnNext(result);
                        }
                    }
                }
                finally
                {
                    // The setpoint returns to zero before any other restore step, also after
                    // errors or cancellation.
                    await zeroSetpoint();

                    if (dut is BASISDevice dev)
                    {
                        // Restore original scale if the device was upscaled
                        if (upscaled)
                        {
                            // The scale is restored before the pre-rescale table is written back;
                            // no table is written when the device holds none.
                            await dev.RestoreOriginalScale();
                            // And set back the original fitted calibration
                            if (dev.CalibrationDataBeforeRescale.HasValue(out var z))
                            {
                                await dev.SetFittedCalData(z, null);
                            }
                        }

                        // Restore original valve drive
                        if (originalValveDrive.HasValue(out var valveDrive))
                        {
                            // Restore order is valve drive, setpoint source, then auto tare. Each
                            // is written only when it was captured at the start.
                            await dev.Control.SetValveDriveSetpoint(valveDrive, false);
                        }

                        // Restore original setpoint source
                        if (originalSetpointSource.HasValue(out var setpointSource))
                        {
                            await dev.Control.WriteSetpointSource(setpointSource);
                        }

                        // Restore original tare state
                        if (originalAutoTareState.HasValue(out var autoTare))
                        {
                            await dev.Tare.WriteAutoTare(autoTare);
                        }
                    }

                    // Only the devices stopped at the start are restarted, in parallel.
                    await Task.WhenAll(pollingDevices.Select(x => x.StartPolling()));
                }
            });
        }
        /// <inheritdoc />
        public static async Task<ToleranceCheckResult> SingleToleranceCheckHelper(double point, ToleranceCheckSettings settings, Func<Task<CalibrationReading>> readData, Func<Task> zeroSetpoint, Option<ImmutableList<IDevice>> devices)
        {
            // Takes one reading in whatever state the caller set up; point only labels the result
            // and is not commanded here.
            var pollingDevices = devices.Match(() => ImmutableList<IDevice>.Empty, xs => xs.Where(x => x.IsPolling).ToImmutableList());
            try
            {
                await Task.WhenAll(pollingDevices.Select(x => x.StopPolling()));

                var reading = await readData();
                return new ToleranceCheckResult(point, reading, settings);
            }
            finally
            {
                // Zeroing and restarting polling run even when the read throws.
                await zeroSetpoint();
                await Task.WhenAll(pollingDevices.Select(x => x.StartPolling()));
            }
        }

        /// <summary>
        /// A full BASIS calibration: capture settings, zero and tare, take a zero reading, step
        /// through the points, then fit and write a new table. The finally block restores scale,
        /// tare, setpoint source and valve drive.
        /// </summary>
        private static async Task CalibrateDevice(BASISDevice device, Func<double, Task> control, Func<bool, Task<CalibrationReading>> readData, IObserver<(CalStatus, string)> status, CancellationToken token, Func<Task> zeroSetpoint, Func<Task> tare, bool preferDUTcontrol)
        {
            // Holds the zero reading first, then one entry per accepted point; its count must
            // equal the points count before fitting.
            var readings = new List<CalibrationReading>();

            // How the calibrator control steps through points
            var points = getPointsForCalibration();

            // Cache original settings.
            var originalAutoTareState = await device.Tare.ReadAutoTare.Run(3);
            // Settings are captured before the try so that the finally block can restore them
            // however the run ends.
            var originalSetpointSource = await device.Control.ReadSetpointSource.Run(3);
            var deviceFS = await device.Measurement.ReadMassFlowScale();
            var originalValveDrive = Option<Data.Reading>.None;

            var isController = !(originalSetpointSource == SetpointSource.NoSetpoint);
            if (isController)
            {
                // Valve drive is read only for controllers, and the finally block restores it only
                // for controllers.
                originalValveDrive = await device.Control.ReadValveDriveSetpoint.Run(3);
            }

            CalibrationReading zeroed = null;

            try
            {
                status.OnNext((CalStatus.Info, "Initializing DUT"));
                await device.Tare.WriteAutoTare(false);

                // Explicitly set enthalpy to 25c. Do not cache user setting.
                await device.Calibration.WriteTemperature(25);

                // DUT control saves the current table, writes a doubled table and doubles the
                // scale. On failure both are rolled back and the run ends; the finally block still
                // restores the other settings.
                if (preferDUTcontrol)
                {
                    status.OnNext((CalStatus.Info, "Re-scaling device for DUT controls. This will take a moment."));
                    device.CalibrationDataBeforeRescale = await device.GetFittedCalData(token);
                    var rescaled = await device.GetRescaledCalData(token, 2d);
                    await device.SetFittedCalData(rescaled, status);
                    var success = await device.RescaleTemporarily(2d);

                    if (!success)
                    {
                        status.OnNext((CalStatus.Error, "Re-scaling device failed."));
                        await device.RestoreOriginalScale();
                        if (device.CalibrationDataBeforeRescale.HasValue(out var tableBeforeRescale))
                        {
                            await device.SetFittedCalData(tableBeforeRescale, status);
                        }
                        return;
                    }

                    status.OnNext((CalStatus.Info, "DUT successfully re-scaled"));
                }

                if (isController)
                {
                    await device.Control.WriteSetpointSource(SetpointSource.FrontPanel);
                }

                token.ThrowIfCancellationRequested();
                // Set the inital setpoint value to 0 before taring devices:
                status.OnNext((CalStatus.Info, "Closing valves"));
                await zeroSetpoint();
                await Task.Delay(5000);
                token.ThrowIfCancellationRequested();

                // Set the calibrator to the 'first' tare point - 0%:
                status.OnNext((CalStatus.Info, "Taring devices"));
                // Taring happens with setpoints zeroed and before the exhaust valve is opened.
                await tare();
                if (isController) // DUT responsible for measuring water vapor can't have exhaust opened
                {
                    // Opening exhaust valve, wait 10 sec
                    status.OnNext((CalStatus.Info, "Exhausting DUT valve"));
                    await device.Control.SetValveDriveSetpoint(100, true);
                    await Task.Delay(10000);
                }
                token.ThrowIfCancellationRequested();

                status.OnNext((CalStatus.Info, "Taking zeroed readings"));
                // Zero reading; every later point is stored as its value minus this one.
                zeroed = await readData(true);

                if (zeroed == null) throw new InvalidDataException("Invalid concurrent zero readings");

                // The zero entry stores 0 for both sides but keeps the DUT's sensor counts and
                // temperatures, which the fitting and the temperature average use.
                var dutReadings = new[] { new Reading(5, zeroed.DUT.Unit.ID, 0) };
                var gasReadings = new[] { new Reading(5, zeroed.Cal.Unit.ID, 0) };
                var data = new CalibrationReading(zeroed.CalStandard, new CalibrationReading.Data(dutReadings.ToImmutableList(), zeroed.DUT.Unit, default, zeroed.DUT.Temperature, zeroed.DUT.SensorCounts), new CalibrationReading.Data(gasReadings.ToImmutableList(), zeroed.Cal.Unit, default, zeroed.Cal.Temperature), new Reading(5, zeroed.DUT.Unit.ID, zeroed.DUTFullScale), zeroed.AcceptableDUTVariancePercent);

                readings.Add(data);
                token.ThrowIfCancellationRequested();

                // The valve-drive search runs only when the calibrator controls a controller DUT.
                // Its result is cached on the device and cleared in the finally block, so each run
                // searches again.
                if (isController && !preferDUTcontrol) // If DUT has measured both barometric pressure and water vapor we don't need to deal with these
                {
                    if (!device.OptimalCalibrationValveDrive.HasValue(out var valveDrive))
                    {
                        status.OnNext((CalStatus.Info, "Determining optimal valve drive for calibration"));
                        valveDrive = await determineTheValveDriveOptimalForCalibratingDevice();
                        device.OptimalCalibrationValveDrive = valveDrive;
                        if (device.OptimalCalibrationValveDrive.HasValue(out var optimalValveDriveForCalibrationOfDevice))
                        {
                            status.OnNext((CalStatus.Info, "Optimal valve drive is " + NumUtil.ToStringFull(optimalValveDriveForCalibrationOfDevice, 0) + "%"));
                        }
                    }
                }

                foreach (var point in points)
                {
                    // Skip the zero point.
                    if (point == 0)
                    {
                        continue;
                    }

                    token.ThrowIfCancellationRequested();
                    // Points are halved only when the DUT controls and the device reports an
                    // original scale, matching the doubled scale set above.
                    await control(preferDUTcontrol && device.OriginalScale.HasValue(out var os) ? point / 2 : point);
                    var reading = await readData(true);

                    // A point without sensor counts is reported and skipped; the count check after
                    // the loop then aborts the fit.
                    if (!reading.DUT.SensorCounts.HasValue(out var countsDup))
                    {
                        status.OnNext((CalStatus.Error, "Device failure: Read zero sensor counts while flowing"));
                        continue;
                    }

                    // Readings outside the acceptable variance are dropped, which also makes the
                    // count check fail.
                    if (reading.Acceptable)
                    {
                        var standard = reading.CalStandard;

                        // DUT and calibrator values are zero-corrected. Sensor counts likewise
                        // lose the zero counts, e.g. 12000 - 40 = 11960.
                        var dutReadingsZ = ImmutableList.ToImmutableList(new[] { new Reading(5, reading.Unit.ID, reading.DUT.Avg - zeroed.DUT.Avg) });
                        Option<Reading> dutTemperature = default, gasTemperature = default;
                        Option<uint> dutCounts = zeroed.DUT.SensorCounts.HasValue(out var counts) ? countsDup - counts : countsDup;
                        var dutData = new CalibrationReading.Data(dutReadingsZ, reading.Unit, dutTemperature, gasTemperature, dutCounts);

                        var gasReadingsZ = ImmutableList.ToImmutableList(new[] { new Reading(5, reading.Unit.ID, reading.Cal.Avg - zeroed.Cal.Avg) });

                        var gasData = new CalibrationReading.Data(gasReadingsZ, reading.Unit, dutTemperature, gasTemperature);
                        // Every corrected point carries the full scale read at the start rather
                        // than the reading's own value.
                        var corrected = new CalibrationReading(standard, dutData, gasData, deviceFS, reading.AcceptableDUTVariancePercent);

                        readings.Add(corrected);
                    }
                }

                status.OnNext((CalStatus.Info, "Returning setpoints to zero"));
                await zeroSetpoint();

                // Any skipped or unacceptable point ends the run without a new table, and a
                // rescaled DUT gets its saved table back.
                if (readings.Count != points.Count)
                {
                    status.OnNext((CalStatus.Error, "Missing required calibration readings"));
                    if (preferDUTcontrol && device.CalibrationDataBeforeRescale.HasValue(out var originalTable))
                    {
                        await device.SetFittedCalData(originalTable, status);
                    }
                    return;
                }

                // Fitting runs on a worker thread.
                var fittingData = await convertToFittingData(readings, deviceFS);

                // Calculate the temperature of the DUT when calibrated
                var temperatures = readings.Where(z => z.DUT.Temperature.HasValue(out var r) && r.Value.HasValue(out _)).Select(z => z.DUT.Temperature.RequireValue("Invalid temperature readings").Value.RequireValue("Invalid temperature readings"));
                // Rounded to three decimals with midpoint values away from zero.
                var calTemp = Math.Round(temperatures.Average(), 3, MidpointRounding.AwayFromZero);

                await device.Calibration.WriteTemperature(calTemp);
                status.OnNext((CalStatus.Info, $"Calibration temperature reference set to {calTemp}°C"));

                // The new table is written last, after the calibration temperature, so a failure
                // earlier leaves the old table in place.
                await device.SetFittedCalData(fittingData, status);
            }
            catch (Exception ex)
            {
                // The error message goes out as a status, then the setpoint is zeroed; under DUT
                // control the scale and the saved table are put back.
                status.OnNext((CalStatus.Error, ex.Message));
                await zeroSetpoint();

                if (preferDUTcontrol)
                {
                    status.OnNext((CalStatus.Info, "Returning DUT to original scale..."));
                    if (!await device.RestoreOriginalScale())
                    {
                        status.OnNext((CalStatus.Error, "Failed to restore DUT to original scale"));
                    }

                    if (!device.CalibrationDataBeforeRescale.HasValue(out var data))
                    {
                        status.OnNext((CalStatus.Error, "Failed to restore DUT to original calibration table"));
                    }

                    await device.SetFittedCalData(data, status);
                }
            }
            finally
            {
                if (preferDUTcontrol)
                {
                    // The scale is restored even after success, so a DUT-controlled run ends on
                    // its original scale.
                    await device.RestoreOriginalScale();
                }

                await device.Tare.WriteAutoTare(originalAutoTareState);
                if (isController)
                {
                    await device.Control.WriteSetpointSource(originalSetpointSource);
                    // The valve drive is released first and then set back to the captured value
                    // when one was read.
                    await device.Control.SetValveDriveSetpoint(false);

                    if (originalValveDrive.HasValue(out var z) && z.Value.HasValue(out var dbl1))
                    {
                        await device.Control.SetValveDriveSetpoint(dbl1, false);
                    }

                    // Clearing the cache makes the next run determine the valve drive again.
                    device.OptimalCalibrationValveDrive = default;
                }
            }

            // Finds a valve drive at which the calibrator holds a 210 flow command, starting from
            // 70% and stepping by 5%.
            async Task<double> determineTheValveDriveOptimalForCalibratingDevice()
            {
                bool foundBest = false;
                double theValveDriveStep = 5; // Controls here are very slow, therefore we can only set so often
                var minimumValveDrive = 50; // Below 50% valve drive we see pressure drops
                var lastValveDrive = 70.0;
                const double maxFlow = 210;

                await device.Control.SetValveDriveSetpoint(lastValveDrive, true);
                await control(maxFlow);

                // Do we meet setpoint?
                if (IsBestValveDrive(await readData(false)))
                {
                    // Steps down from 65% while the setpoint is met. After the first window that
                    // misses, the result is the last tried drive plus 10, e.g. a miss at 65 gives
                    // 75. With no miss, reaching 50 stops at the 50% floor.
                    status.OnNext((CalStatus.Info, $"Calibrator met setpoint at {lastValveDrive}% valve drive. Decreasing valve drive..."));
                    // decrease valve drive incrementally
                    for (double i = lastValveDrive - theValveDriveStep; i > 0; i -= theValveDriveStep)
                    {
                        token.ThrowIfCancellationRequested();
                        // Do not go below the minimum valve drive.
                        if (i <= minimumValveDrive)
                        {
                            lastValveDrive = minimumValveDrive;
                            break;
                        }

                        // if we found something, and the last check failed, backout of 
                        // the check at this level.
                        if (foundBest)
                        {
                            lastValveDrive = lastValveDrive += 10;
                            break;
                        }

                        status.OnNext((CalStatus.Info, $"Trying {i}% valve drive"));

                        await device.Control.SetValveDriveSetpoint(i, true);
                        lastValveDrive = i;
                        await Task.Delay(1500);
                        foundBest = await missedSetpointInWindow();
                    }

                }
                else
                {
                    // Steps up from 75% and stops at the first drive whose whole window meets the
                    // setpoint. If none does, it ends at 100.
                    status.OnNext((CalStatus.Info, $"Calibrator couldn't meet setpoint at {lastValveDrive}% valve drive. Increasing valve drive..."));
                    // increase valve drive incrementally, as we don't seem to be able to make it.
                    for (double i = lastValveDrive + theValveDriveStep; i <= 100; i += theValveDriveStep)
                    {
                        token.ThrowIfCancellationRequested();
                        // if we found something, and the last check failed, backout of 
                        // the check at this level.
                        if (foundBest)
                        {
                            break;
                        }
                        status.OnNext((CalStatus.Info, $"Trying {i}% valve drive"));
                        await device.Control.SetValveDriveSetpoint(i, true);
                        lastValveDrive = i;
                        await Task.Delay(1500);

                        foundBest = !await missedSetpointInWindow();
                    }
                }
                // reset to zero setting
                await zeroSetpoint();

                // The setpoint is zeroed before returning, so the point loop starts from zero
                // flow.
                return lastValveDrive;
            }

            // Read repeatedly for up to 1.5 s and report whether any reading differs from the expected result.
            async Task<bool> missedSetpointInWindow(bool checkThreshold = true)
            {
                bool everMissed = false;
                Stopwatch watch = Stopwatch.StartNew();
                do
                {
                    token.ThrowIfCancellationRequested();

                    var metSetpoint = IsBestValveDrive(await readData(false));

                    // With the default checkThreshold of true, the first reading that does not
                    // meet the setpoint ends the window early and reports a miss.
                    if (metSetpoint != checkThreshold)
                    {
                        everMissed = true;
                        break;
                    }

                } while (watch.ElapsedMilliseconds < 1500);
                
                return everMissed;
            }
        }

        /// <summary>
        /// Non-BASIS calibration: the gain is set from a reading at 25, then gain and linearity
        /// from a reading at 100. Gain comes first because WriteLinearity reads the gain register
        /// it has just changed.
        /// </summary>
        private static async Task CalibrateDevice(Device device, Func<double, Task> control, Func<bool, Task<CalibrationReading>> readData, IObserver<(CalStatus, string)> status, CancellationToken token, Func<Task> zeroSetpoint, Func<Task> tare)
        {
            // 1. Ensure flow is zeroed.
            // Handled by caller
            token.ThrowIfCancellationRequested();
            await control(25);
            var c1 = await readData(true);

            token.ThrowIfCancellationRequested();
            status.OnNext((CalStatus.Info, "Setting gain..."));
            await device.Calibration.WriteReadGain(c1);

            token.ThrowIfCancellationRequested();

            // Calibration step -
            await control(100);
            var c2 = await readData(true);


            token.ThrowIfCancellationRequested();
            status.OnNext((CalStatus.Info, "Setting gain and linearity..."));
            await device.Calibration.WriteReadLinearity(c2);
        }
        /// <inheritdoc />
        public static async Task CalibrateHelper(IDevice dut, Func<double, Task> control, Func<bool, Task<CalibrationReading>> readData, Func<Task> zeroSetpoint, IObserver<(CalStatus, string)> status, Option<ImmutableList<IDevice>> devices, CancellationToken token, Func<Task> tare, bool preferDUTcontrol)
        {
            // Only devices polling at the start are stopped and later restarted.
            var pollingDevices = devices.Match(() => ImmutableList<IDevice>.Empty, xs => xs.Where(x => x.IsPolling).ToImmutableList());

            try
            {
                await Task.WhenAll(pollingDevices.Select(x => x.StopPolling()));

                if (dut is BASISDevice basis)
                {
                    await (CalibrateDevice(basis, control, readData, status, token, zeroSetpoint, tare, preferDUTcontrol));
                }
                else
                {
                    // Any DUT that is not a BASIS device is cast to Device; a different IDevice
                    // type throws InvalidCastException before calibration starts.
                    await CalibrateDevice((Device)dut, control, readData, status, token, zeroSetpoint, tare);
                }
            }
            finally
            {
                // Runs after either calibration path, including on error or cancellation.
                await zeroSetpoint();
                await Task.WhenAll(pollingDevices.Select(x => x.StartPolling()));
            }
        }
        /// <inheritdoc />
        public static async Task<CalibrationReading> RetryHelper(IObserver<(CalStatus, string)> status, Func<Task<CalibrationReading>> readDataConcurrent)
        {
            status.OnNext((CalStatus.Info, $"Getting concurrent reading..."));
            // Repeats with no attempt limit until a reading is acceptable; only cancellation ends
            // the loop without a result.
            while (true)
            {
                try
                {
                    var concurrentReading = await readDataConcurrent();

                    if (concurrentReading.Acceptable)
                    {
                        status.OnNext((CalStatus.Info, $"Concurrent reading success" + Environment.NewLine + $"Average DUT: {concurrentReading.DUT.Avg} {concurrentReading.Unit.Name}" + Environment.NewLine + $"Average Cal: {concurrentReading.Cal.Avg} {concurrentReading.Unit.Name}"));
                        return concurrentReading;
                    }

                    status.OnNext((CalStatus.Warning, $"Reading out of variance: " + $"{concurrentReading.ActualDUTVariancePercent}% > {concurrentReading.AcceptableDUTVariancePercent}%" + Environment.NewLine + $"(Min: {concurrentReading.DUT.Min}, Max: {concurrentReading.DUT.Max})"));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown, so it is the one exception that leaves the loop.
                    throw;
                }
                catch (Exception retryError)
                {
                    // Any other failure is reported as a warning and retried.
                    status.OnNext((CalStatus.Warning, retryError.CombinedMessage("Concurrent reading failed.")));
                }

                status.OnNext((CalStatus.Info, $"Retrying..."));
            }
        }

        /// <summary>
        /// Evaluates the line through two points at the target X. Example: (1008, 2.0) and (1016,
        /// 2.4) give slope 0.05 and intercept -48.4, so 1013 maps to 2.25.
        /// </summary>
        internal static double linearInterpolate(CartesianPoint point1, CartesianPoint point2, double targetValue)
        {
            try
            {
                // linear interpolation function
                var slope = (point2.Y - point1.Y) / (point2.X - point1.X);
                var intercept = point2.Y - slope * point2.X;
                // do the intepolation
                return slope * targetValue + intercept;
            }
            catch (Exception err)
            {
                throw new Exception($"Unable to find a linear equation for {point1.ToString()} and {point2.ToString()}.", err);
            }
        }

        /// <summary>
        /// Squares of 0 to 15 are scaled by 13/15 and shifted by 5, so 0 maps to 5 and 225 maps to
        /// 200. Spacing grows toward the high end.
        /// </summary>
        internal static List<double> getPointsForCalibration()
        {
            // Technically can be any array of numbers, but this one uses a parabola of n = k^2 and then scales it to between 5-200;
            var points = Enumerable.Range(0, 16).Select(x => x * x).Select(x => (x * (13d / 15d)) + 5).ToList();
            // Prepending 0 gives 17 points; CalibrateDevice treats this first entry as the zero
            // reading.
            points.Insert(0, 0); // 0 at 0% to ensure we measure the current zero value

            return points;
        }

        /// <summary>
        /// Turns zero-corrected readings into 3000 table entries spaced 8 sensor counts apart,
        /// covering 0 to 23992.
        /// </summary>
        internal static async Task<List<Basis2CalibrationFittingData>> convertToFittingData(IList<CalibrationReading> calPoints, Reading deviceFullScale)
        {
            // This task takes a while and could just as easily operate on another thread.
            return await Task.Run(() =>
            {
                // Full scale is needed to scale each flow into a gain.
                if (!deviceFullScale.Value.HasValue(out var deviceFS)) throw new InvalidDataException("Missing DUT full scale reading");

                double[] deviceCounts = new double[3000]; // BASIS2 has 3,000 memory points
                double[] deviceFlow = new double[3000];

                // The first three readings, the zero and the two lowest points, fit flow as a*x +
                // b*x^2 with no constant term.
                var calstds = calPoints.Take(3).ToList();
                if (!calstds.Any(z => z.DUT.SensorCounts.HasValue(out _))) throw new InvalidDataException("Missing DUT sensor readings");

                var XNoLinCounts = calstds.Select(x => x.DUT.SensorCounts.RequireValue("Missing DUT sensor readings")).Select(z => (double)z).ToArray();
                var YNoLinCutoffFlow = calstds.Select(x => x.Cal.Avg).ToArray();
                // The counts of the first non-zero point bound the synthetic low points; -1 is
                // used when it has none.
                var maxDeviceCounts = calPoints[1].DUT.SensorCounts.HasValue(out var u) ? (int)u : -1;
                var cutoffCounts = calPoints.Last().DUT.SensorCounts.HasValue(out var o) ? (int)o : -1;
                var lowPointsFunc = Fit.LinearCombinationFunc(XNoLinCounts, YNoLinCutoffFlow, x => x, x => x * x);
                // Synthetic points every 8 counts up to just below that count, e.g. 1000 gives 8
                // to 992. At least one point, 8, is produced.
                var xPointsMaxCounts = Enumerable.Range(1, Math.Max(1, (int)Math.Floor((double)maxDeviceCounts / 8) - 1)).Select(x => x * 8.0).ToList();
                var yPointsMaxFlow = xPointsMaxCounts.Select(x => lowPointsFunc(x)).ToList();

                // Curve fit the counts for the lower counts (pressure sensor not saturated yet, linear relation not guaranteed) ((at this point the flow is still linear))
                xPointsMaxCounts.AddRange(calPoints.Select(z => z.DUT.SensorCounts.HasValue(out var sensorCounts) ? (double)sensorCounts : 0d));
                yPointsMaxFlow.AddRange(calPoints.Select(z => z.Cal.Avg));
                var curveFit = CubicSpline.InterpolateAkima(xPointsMaxCounts, yPointsMaxFlow);

                // Linear fit through the last two points, used above the cutoff
                var xPointsNoLinCounts = xPointsMaxCounts.TakeLast(2).ToArray();
                var yPointsNoLinCutoffFlow = yPointsMaxFlow.TakeLast(2).ToArray();
                var curveFitLinear = LinearSpline.Interpolate(xPointsNoLinCounts, yPointsNoLinCutoffFlow);
                for (int i = 0; i < deviceCounts.Length; i++)
                {
                    var deviceCountsVal = i * 8d;
                    deviceCounts[i] = deviceCountsVal;
                    var interpFlow = deviceCountsVal > cutoffCounts ? curveFitLinear.Interpolate(deviceCountsVal) : curveFit.Interpolate(deviceCountsVal);
                    // Set the interpolated flow to 0 for negative data, this only occurs for uncalibrated devices and is for the first 0~20 sensor counts.
                    if (interpFlow < 0)
                    {
                        interpFlow = 0;
                    }

                    // Set the interpolated flow to the max allowed counts for flows of to large interpolated values as they cannot be represented digitally on the device
                    if (interpFlow >= Math.Pow(2, 24))
                    {
                        interpFlow = Math.Pow(2, 24) - 1;
                    }

                    deviceFlow[i] = interpFlow;
                }

                var deviceFittingData = new List<Basis2CalibrationFittingData>();
                for (int i = 0; i < deviceCounts.Length; i++)
                {
                    var lowerValue = deviceCounts[i] / 8;

                    // Flow is scaled by 640000 / full scale and split into three bytes. Example:
                    // gain 70000 gives high 1, middle 17 and low 112, since 65536 + 17 * 256 + 112
                    // = 70000.
                    var gain = deviceFlow[i] * 640000 / deviceFS;
                    var firstByte = Math.Floor(lowerValue);
                    var secondByte = Math.Floor(gain / GainCounts);
                    var thirdByte = Math.Floor((gain - secondByte * GainCounts) / 256);
                    var zeroByte = Math.Floor(gain - secondByte * GainCounts - thirdByte * 256);

                    // The entry index i, from counts / 8, is passed along with i * 8 and the full
                    // scale.
                    deviceFittingData.Add(new Basis2CalibrationFittingData((int)firstByte, (int)firstByte * 8, (byte)zeroByte, (byte)thirdByte, (byte)secondByte, deviceFS));
                }
                return deviceFittingData;
            });
        }
        internal static bool IsBestValveDrive(CalibrationReading reading)
        {
            var avg = reading.Cal.Avg;
            // The target is 2.1 times the DUT full scale, matching the 210 command used during the
            // valve-drive search.
            var fullScaleExpected = reading.DUTFullScale * 2.1; // This should really be calibrator full scale, but hey.

            // Accepts a calibrator average within 0.75% of the target, e.g. full scale 100 gives a
            // target of 210, and 209 deviates by about 0.48%.
            if (Math.Abs((avg - fullScaleExpected) / fullScaleExpected) <= 0.0075)
            {
                return true;
            }
            else if ( // avg deviation of approx "three counts", up to first decimal below units
                Math.Abs(fullScaleExpected - avg) <= 3 * 
                Math.Pow(10, Math.Floor(Math.Log10(reading.DUTFullScale)) - 4)
                )
            {
                // Otherwise accepts an absolute deviation up to 3 * 10^(floor(log10 FS) - 4),
                // which is 0.03 for a full scale of 100.
                return true;
            }
            return false;
        }
    }
}
