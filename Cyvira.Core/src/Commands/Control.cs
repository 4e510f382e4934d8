/*
 * Reads and writes a device's control settings: the control type, the setpoint, the setpoint mode
 * and source, the valve drive, the totalizer batch and the setpoint ramp rate. The constructor
 * builds every reader as a Query closure over the shared Device and runs none of them. Many of
 * these closures branch on the firmware version, using Is6VPlus or AtLeast. Writes either change
 * bit fields in numbered registers or send text commands through Device.Transact. Each WriteRead
 * method runs its write and then re-runs the matching query with Run, so the value it returns
 * comes back from the device.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Data_Category = Cyvira.Core.Data.Category;
using Data_MeasurementInfo = Cyvira.Core.Data.MeasurementInfo;
using Data_FeatureProperties_Units = Cyvira.Core.Data.FeatureProperties.Units;
using Data_PressureSensorType = Cyvira.Core.Data.PressureSensorType;
using Data_Reading = Cyvira.Core.Data.Reading;
using Data_Register = Cyvira.Core.Data.Register;
using Data_SetpointMode = Cyvira.Core.Data.SetpointMode;
using Data_SetpointSource = Cyvira.Core.Data.SetpointSource;
using Data_Statistic = Cyvira.Core.Data.Statistic;
using Sprache;
using Statistics = Cyvira.Core.Data.FeatureProperties.Statistics;
using static Cyvira.Core.Util.ParseUtil;

namespace Cyvira.Core.Commands
{
    /// <summary>
    /// Every Query property is assigned once in the constructor, and Refresh and the write methods
    /// depend on those queries being present.
    /// </summary>
    public class Control : IControl, ICommandGroup
    {
        /// <summary>
        /// This is the one device that every query, every write and Optimization talk to.
        /// </summary>
        readonly Devices.Device Device;
        public Query<ControlType> ReadType { get; }
        public Query<ImmutableList<ControlType>> ReadAvailableTypes { get; }
        public Query<SetpointMode> ReadSetpointMode { get; }
        public Query<Reading> ReadSetpoint { get; }
        public Query<double> ReadValveDriveOffsetPercent { get; }
        public Query<SetpointSource> ReadSetpointSource { get; }
        public Query<ImmutableList<Named<SetpointSource>>> ReadAvailableSetpointSources { get; }
        public Query<bool> HasTotalizerBatch { get; }
        public Query<Reading> ReadTotalizerBatch { get; }
        public Query<(Reading, UnitOfMeasure)> ReadSetpointMaxRampRate { get; }
        public Query<Reading> ReadValveDriveSetpoint { get; }
        public Query<bool> IsValveOverrideHold { get; }
        public Query<bool> IsOptimizationSupported { get; }

        public ControlOptimization Optimization { get; }

        public Control(Devices.Device device)
        {
            Device = device;

            Optimization = new ControlOptimization(Device);

            // On 6V+ firmware, register 122 holds a statistic ID, and the value 1 means no
            // control; so a stored 37 becomes ControlType.Statistic(Statistics.Find(37)). Older
            // firmware encodes the type in bits of register 20 instead.
            ReadType = new Query<ControlType>(async () =>
            {
                if ((await Device.ManufactureInfo.Read.ResultOrRun()).Version.Is6VPlus)
                {
                    int id = (await Device.Registers.Read.Run(122)).Value;
                    return id == 1 ? ControlType.None : ControlType.Statistic(Statistics.Find(id));
                }
                else
                {
                    // Bits(1792) masks 0x700, so every result is 0 or a multiple of 0x100. For
                    // 0x100 the statistic depends on the pressure sensor type, and any value
                    // without a case, such as 0x200, throws.
                    int typeBits = (await Device.Registers.Read.Run(20)).Bits(1792);
                    switch (typeBits)
                    {
                        case 0x0000: return ControlType.None;
                        case 0x0100: return ControlType.Statistic(PressureSensorTypeUtil.InferSetpointStatistic(await Device.Pressure.ReadSensorType.Run()));
                        case 0x0300: return ControlType.Statistic(Statistics.Find(36));
                        case 0x0400: return ControlType.Statistic(Statistics.Find(37));
                        default: throw new Exception($"Unexpected control type bits ({typeBits}).");
                    }
                }
            });


            // Both branches build the list of settable control types and append None at the end.
            ReadAvailableTypes = new Query<ImmutableList<ControlType>>(async () =>
            {

                if ((await Device.ManufactureInfo.Read.ResultOrRun()).Version.Is6VPlus)
                {
                    var statistics = new System.Collections.Generic.List<Statistic>();
                    // Each setpoint statistic except ID 32 is probed in turn with an FPF command
                    // carrying its ID. A statistic is kept only when the parsed scale is greater
                    // than zero.
                    foreach (var stat in Statistics.Table.Where(Statistics.IsSetpoint).Where(x => x.ID != 32))
                    {
                        // A failed transaction or parse drops only that statistic; it does not
                        // fail the whole list.
                        try
                        {
                            var scaleUnitParser = Measurement.ScaleUnitParser(Device.DeviceID, stat.Category);
                            var response = await Device.Transact($"FPF {stat.ID}");
                            var (scale, unit) = scaleUnitParser.Parse(response);
                            if (scale > 0)
                                statistics.Add(stat);
                        }
                        catch { }
                    }

                    return statistics.Select(u => ControlType.Statistic(u)).Append(ControlType.None).ToImmutableList();
                }
                else
                {
                    // Firmware older than 6V offers at most three candidates: the pressure
                    // statistic chosen by sensor type, then 37, then 36.
                    var available = await Device.Measurement.ReadAvailable.ResultOrRun();
                    var sensorType = await Device.Pressure.ReadSensorType.Run();
                    int setpointStatisticID;
                    switch (sensorType)
                    {
                        case Data_PressureSensorType.Absolute: setpointStatisticID = 34; break;
                        case Data_PressureSensorType.Gauge: setpointStatisticID = 38; break;
                        case Data_PressureSensorType.Differential: setpointStatisticID = 39; break;
                        default: throw new Exception($"Unexpected pressure sensor type ({sensorType}).");
                    }
                    var possibleIDs = new[] { setpointStatisticID, 37, 36 };
                    // A candidate stays only if some available measurement matches it under
                    // SameOrSetpoint. The order of possibleIDs carries through to the result, so
                    // the pressure type comes first when present.
                    var setpointStatistics = possibleIDs.Select(Statistics.Find).Where(x => available.Any(y => Statistics.SameOrSetpoint(x, y)));
                    return setpointStatistics.Select(ControlType.Statistic).Append(ControlType.None).ToImmutableList();
                }

            });


            // Register 18 is masked with 768 (0x300). The bit values 0, 0x100 and 0x200 match the
            // ones WriteSetpointMode writes, and 0x300 throws.
            ReadSetpointMode = new Query<SetpointMode>(async () =>
            {
                int setpointModeBits = (await Device.Registers.Read.Run(18)).Bits(768);
                return setpointModeBits switch
                {
                    0 => Data_SetpointMode.Positive,
                    256 => Data_SetpointMode.Negative,
                    512 => Data_SetpointMode.Bidirectional,
                    _ => throw new Exception($"Unexpected setpoint mode bits ({setpointModeBits}).")
                };
            });

            // The setpoint is read as a one-item measurement request for the control statistic in
            // its default unit, and the first result is converted. A control type of None throws
            // before any measurement is read.
            ReadSetpoint = new Query<Reading>(async () =>
            {
                if (!(await ReadType.ResultOrRun()).HasControl(out var statistic))
                    throw new Exception("Cannot read setpoint; device is not a controller.");

                var unit = await Device.Measurement.ReadDefaultUnit.ResultOrRun(statistic);

                return (await Device.Measurement.Read.Run(ImmutableList.ToImmutableList(new[] { new Data_MeasurementInfo(statistic, unit) })))[0].ToReading().RequireValue("Failed to convert setpoint measurement to reading.");
            });

            ReadValveDriveOffsetPercent = new Query<double>(async () =>
            {
                var reg53 = await Device.Registers.Read.Run(53);
                // Register 53 holds the offset as a 16-bit fraction of full drive: ushort.MaxValue
                // is 65535, so the divisor is 655.35 and a raw 32768 reads as about 50.0
                // percent.
                return reg53.Value / (ushort.MaxValue / 100.0);
            });


            // On firmware older than 6V, the front-panel bit 0x800 takes precedence over 0x4000.
            // On 6V+ the 0x800 bit is never examined.
            ReadSetpointSource = new Query<SetpointSource>(async () =>
            {
                var reg20 = await Device.Registers.Read.Run(20);

                //6 Ver does not support front panel flow control
                if (!(await Device.ManufactureInfo.Read.ResultOrRun()).Version.Is6VPlus && reg20.BitsEnabled(0x800))
                    return Data_SetpointSource.FrontPanel;

                return reg20.BitsEnabled(0x4000) ? Data_SetpointSource.Digital : Data_SetpointSource.Analog;
            });

            // On 6V+ one Digital value stands for both serial and front-panel control, so only two
            // sources are listed.
            ReadAvailableSetpointSources = new Query<ImmutableList<Named<Data_SetpointSource>>>(async () =>
            {
                //6 Ver does not support front panel flow control
                if ((await Device.ManufactureInfo.Read.ResultOrRun()).Version.Is6VPlus)
                    return ImmutableList.ToImmutableList(new[] {
                        ObjectUtil.Named(Data_SetpointSource.Digital, "Serial/Front-Panel"),
                        ObjectUtil.Named(Data_SetpointSource.Analog, "Analog")});
                else
                    return ImmutableList.ToImmutableList(new[]{
                        ObjectUtil.Named(Data_SetpointSource.Digital, "Serial"),
                        ObjectUtil.Named(Data_SetpointSource.Analog, "Analog"),
                        ObjectUtil.Named(Data_SetpointSource.FrontPanel, "Front-Panel")});
            });

            HasTotalizerBatch = new Query<bool>(async () =>
            {
                // Both conditions must hold: firmware of at least 4.29.0, and a totalizer type
                // other than None. The totalizer type is only read when the version check passes.
                bool hasBatch = (await Device.ManufactureInfo.Read.ResultOrRun()).Version.AtLeast(4, 29, 0);
                if (hasBatch)
                    hasBatch = await Device.Totalizer.ReadType.ResultOrRun() != TotalizerType.None;
                return hasBatch;
            });

            // The batch is the float in register 92, reported in the statistic inferred from the
            // totalizer type and in that statistic's default unit.
            ReadTotalizerBatch = new Query<Reading>(async () =>
            {
                if (!await HasTotalizerBatch.ResultOrRun())
                    throw new Exception("Device does not support totalizer batch.");

                var stat = TotalizerTypeUtil.InferStatistic(await Device.Totalizer.ReadType.ResultOrRun());
                var unit = await Device.Measurement.ReadDefaultUnit.ResultOrRun(stat);
                var batchValue = await Device.Registers.ReadFloat.Run(92);
                return new Reading(new Data_MeasurementInfo(stat, unit), batchValue);
            });


            // Requires firmware 7.11.0 or later and an active control statistic. The control
            // statistic is needed because the parser looks up the setpoint unit in that
            // statistic's category.
            ReadSetpointMaxRampRate = new Query<(Reading, UnitOfMeasure)>(async () =>
            {
                if (!(await Device.ManufactureInfo.Read.ResultOrRun()).Version.AtLeast(7, 11, 0))
                    throw new Exception("Device does not support setpoint ramp");

                if (!(await ReadType.ResultOrRun()).HasControl(out var controlStat))
                    throw new Exception("Device is not configured for closed-loop control");

                var response = await Device.Transact("SR");
                return SetpointRampRateParser(controlStat).Parse(response);
            });

            IsOptimizationSupported = new Query<bool>(async () => (await Device.ManufactureInfo.Read.ResultOrRun()).Version.AtLeast(10, 13, 0));

            // Any non-zero value in the ValveHold register counts as held.
            IsValveOverrideHold = new Query<bool>(async () => (await Device.Registers.Read.Run(Data_Register.ValveHold)).Value != 0);

            // Same 16-bit fraction of full drive as the valve drive offset in register 53.
            ReadValveDriveSetpoint = new Query<Reading>(async () => new Data_Reading(
                new Data_MeasurementInfo(Statistics.Find(45), Data_FeatureProperties_Units.Find(Data_Category.ValveDrive, 63)),
                (await Device.Registers.Read.Run(Data_Register.ValveDriveSetpoint)).Value / (ushort.MaxValue / 100.0)));
        }

        /// <summary>
        /// ReadType is refreshed first because the other three queries only mean something for a
        /// controller. When the control type is None, those three are not run, and they keep
        /// whatever results they already had.
        /// </summary>
        public async Task Refresh()
        {
            await ReadType.Refresh();
            if (ReadType.Result.HasValue(out var ct) && ct.HasControl(out var stat))
            {
                await ReadSetpoint.Run();
                await ReadValveDriveOffsetPercent.Run();
                await ReadSetpointSource.Run();
            }
        }

        /// <summary>
        /// The setpoint mode is checked before the type is changed. Firmware below 6.14.0 refuses
        /// the change unless the mode is Positive.
        /// </summary>
        public async Task WriteType(ControlType value)
        {
            var mode = await ReadSetpointMode.ResultOrRun();
            var deviceVersion = (await Device.ManufactureInfo.Read.ResultOrRun()).Version;

            //Op manual states that setpoint mode can only be changed if ver >= 6v14, however ver6v8 FPF0
            //requires it being set to positive, but the flag needs to be changed before changing control type
            //to prevent a write error being returned
            if (mode != SetpointMode.Positive && !deviceVersion.AtLeast(6, 14, 0))
                throw new Exception("Cannot write control type for device with non-positive setpoint mode unless version is >= 6v14.");

            if (deviceVersion.Is6VPlus)
            {
                // A control type of None is written as 1, the same value ReadType decodes as None.
                await Device.Registers.Write(new Data_Register(122, value.HasControl(out var stat) ? stat.ID : 1));
            }
            else
            {
                // Only the category matters here, so every pressure statistic writes 0x100.
                // ReadType then picks the pressure statistic from the sensor type, not from what
                // was written.
                int controlBits = value.HasControl(out var statistic)
                    ? statistic.Category switch
                    {
                        Data_Category.Pressure => 0x100,
                        Data_Category.VolumetricFlow => 0x300,
                        Data_Category.MassFlow => 0x400,
                        _ => throw new Exception($"Unexpected statistic category ({statistic.Category}).")
                    }
                    : 0;
                // Mask 0x700 is the same field ReadType reads from register 20, so the
                // control-type bits are the only ones this targets.
                await Device.Registers.Integrate(20, 0x700, controlBits);
            }
        }
        public async Task<ControlType> WriteReadType(ControlType value) { await WriteType(value); return await ReadType.Run(); }

        /// <summary>
        /// The reading must carry a value, and the device must pass the same version and control
        /// checks as ReadSetpointMaxRampRate.
        /// </summary>
        public async Task WriteSetpointMaxRampRate(Reading reading)
        {
            if (!(await Device.ManufactureInfo.Read.ResultOrRun()).Version.AtLeast(7, 11, 0))
                throw new Exception("Device does not support setpoint ramp");

            if (!(await ReadType.ResultOrRun()).HasControl(out var statistic))
                throw new Exception("Device is not configured for closed-loop control");
            if (!reading.Value.HasValue(out double val))
                throw new Exception("No valid ramp rate was specified");

            // The reading's unit ID is sent as the time-unit code, or 3 when the reading has no
            // unit. The parser uses the same 3 when the device reports a time unit of 0.
            var timeUnitID = reading.Info.Unit.HasValue(out var unit) ? unit.ID : 3;

            await Device.Transact($"SR {NumUtil.ToStringFull(val, 0)} {timeUnitID}");
        }

        /// <summary>
        /// Mode changes need firmware 6.14.0 or later. The values written under mask 0x300 mirror
        /// the decoding in ReadSetpointMode.
        /// </summary>
        public async Task WriteSetpointMode(SetpointMode value)
        {
            if (!(await Device.ManufactureInfo.Read.ResultOrRun()).Version.AtLeast(6, 14, 0))
                throw new Exception("Setpoint mode can only be changed on a device with version >= 6v14.");

            await Device.Registers.Integrate(18, 0x300, value switch
            {
                Data_SetpointMode.Positive => 0,
                Data_SetpointMode.Negative => 0x100,
                Data_SetpointMode.Bidirectional => 0x200,
                _ => throw new Exception($"Unexpected setpoint mode ({value}).")
            });
        }

        public async Task<SetpointMode> WriteReadSetpointMode(SetpointMode value) { await WriteSetpointMode(value); return await ReadSetpointMode.Run(); }

        /// <summary>
        /// The setpoint is sent as a scaled integer relative to the full scale the device reports
        /// for the control statistic in the reading's unit. A reading for any other statistic
        /// throws.
        /// </summary>
        public async Task WriteSetpoint(Reading value)
        {
            if (!(await ReadType.ResultOrRun()).HasControl(out var statistic))
                throw new Exception("Device is not a controller.");

            if (statistic != value.Info.Statistic)
                throw new Exception("Setpoint Control Type (" + value.Info.Statistic.Name + ") did not match Device Control Type (" + statistic.Name + ").");

            var mode = await ReadSetpointMode.ResultOrRun();
            var setpointValue = value.Value.RequireValue("Setpoint value was missing.");

            var scale = (await Device.Measurement.ReadScale.ResultOrRun(new Data_MeasurementInfo(statistic, value.Info.Unit))).Value.RequireValue("Setpoint Scale was missing.");

            // Pressure only supports positive setpoint.
            if (value.Info.Statistic.ID == 34)
            {
                mode = SetpointMode.Positive;
            }

            // For example, with a setpoint of 25 and a scale of 100, Positive gives 16000 and
            // Negative gives -16000. Bidirectional gives 25/100*32000+32000 = 40000, and a
            // setpoint of -25 gives 24000.
            var val = mode switch
            {
                Data_SetpointMode.Positive => (int)Math.Round(setpointValue / scale * 64000),
                Data_SetpointMode.Negative => -(int)Math.Round(setpointValue / scale * 64000),
                Data_SetpointMode.Bidirectional => (int)Math.Round(setpointValue / scale * 32000) + 32000,
                _ => throw new Exception($"Unexpected setpoint mode ({mode}).")
            };

            // The integer goes through NumUtil.Bottom with 0 and is sent as a bare decimal
            // command.
            await Device.Transact(NumUtil.Bottom(val, 0).ToString());
        }

        /// <summary>
        /// The reading built here has no unit, so the scale lookup in the overload it calls gets an
        /// empty unit option.
        /// </summary>
        public async Task WriteSetpoint(double value)
        {
            if (!(await ReadType.ResultOrRun()).HasControl(out var statistic))
                throw new Exception("Device is not a controller.");

            await WriteSetpoint(new Data_Reading(new Data_MeasurementInfo(statistic, default(Option<UnitOfMeasure>)), value));
        }

        public async Task<Reading> WriteReadSetpoint(Reading value) { await WriteSetpoint(value); return await ReadSetpoint.Run(); }
        public async Task<Reading> WriteReadSetpoint(double value) { await WriteSetpoint(value); return await ReadSetpoint.Run(); }

        /// <summary>
        /// This uses the same 655.35 factor as the reader but truncates the result. Writing 50
        /// stores 32767, which reads back as about 49.9992.
        /// </summary>
        public Task WriteValveDriveOffsetPercent(double value)
        {
            const double percent = ushort.MaxValue / 100.0;
            return Device.Registers.Write(new Data_Register(53, (int)(value * percent)));
        }

        public async Task<double> WriteReadValveDriveOffsetPercent(double value) { await WriteValveDriveOffsetPercent(value); return await ReadValveDriveOffsetPercent.Run(); }

        /// <summary>
        /// True holds the valve at the valve drive setpoint; false returns it to normal control.
        /// </summary>
        public async Task SetValveDriveSetpoint(bool overrideLoop)
        {
            // IsValveOverrideHold is run again after the write, so the held state it reports comes
            // from the device.
            await Device.Registers.Write(new Data_Register(Data_Register.ValveHold, overrideLoop ? 1 : 0));
            await IsValveOverrideHold.Run();
        }

        /// <summary>
        /// Both ends of the range are allowed, so 100 percent stores 65535.
        /// </summary>
        public async Task SetValveDriveSetpoint(double valueAsPercent, bool overrideLoop = true)
        {
            if (valueAsPercent < 0 || valueAsPercent > 100)
                throw new Exception("Valve drive setpoint must be between 0-100.");

            // The level is written before the hold flag, so a hold applies the new level.
            await Device.Registers.Write(new Data_Register(Data_Register.ValveDriveSetpoint, (int)(valueAsPercent * (ushort.MaxValue / 100.0))));
            await SetValveDriveSetpoint(overrideLoop);
            // This runs last, after the hold flag is written, so the returned setpoint state
            // matches the hold the device now reports.
            await ReadValveDriveSetpoint.Run();
        }

        /// <summary>
        /// Register 20 is read, changed and written back whole. Its other bits, including the
        /// control-type field under 0x700, keep their current values.
        /// </summary>
        public async Task WriteSetpointSource(SetpointSource setpointSource)
        {
            var reg20 = await Device.Registers.Read.Run(20);

            // Only firmware older than 6V has the 0x800 front-panel bit: choosing FrontPanel sets
            // it, and any other source clears it.
            if (!(await Device.ManufactureInfo.Read.ResultOrRun()).Version.Is6VPlus)
                reg20 = reg20.IntegrateBits(0x800, setpointSource == Data_SetpointSource.FrontPanel ? 0x800 : 0);

            // Only Digital sets 0x4000; any other source clears it.
            reg20 = reg20.IntegrateBits(0x4000, setpointSource == Data_SetpointSource.Digital ? 0x4000 : 0);

            await Device.Registers.Write(reg20);
        }

        public async Task<SetpointSource> WriteReadSetpointSource(SetpointSource setpointSource) { await WriteSetpointSource(setpointSource); return await ReadSetpointSource.Run(); }

        public async Task WriteTotalizerBatch(double value)
        {
            if (!await HasTotalizerBatch.ResultOrRun())
                throw new Exception("Device does not support totalizer batch.");

            // This is the same float register 92 that ReadTotalizerBatch reads.
            await Device.Registers.WriteFloat(92, value);
        }

        public async Task<Reading> WriteReadTotalizerBatch(double value) { await WriteTotalizerBatch(value); return await ReadTotalizerBatch.Run(); }

        /// <summary>
        /// The SR reply is parsed as four whitespace-separated tokens: a device ID, the ramp rate,
        /// a setpoint unit code and a time unit code. For example, a reply of "A 5 12 0" gives a
        /// rate of 5 in unit 12 of the control statistic's category, and the time unit becomes
        /// Find(TimeInterval, 3).
        /// </summary>
        private static Parser<(Reading, UnitOfMeasure)> SetpointRampRateParser(Data_Statistic controlStatistic)
        {
            return from deviceID in ParseUtil.VisibleToken(VisibleString)
                   from rampRate in ParseUtil.VisibleToken(ParseUtil.Double)
                   from setpointUnit in ParseUtil.VisibleToken(Int)
                   from timeUnits in ParseUtil.VisibleToken(Int)
                   select (
                        new Data_Reading(new Data_MeasurementInfo(controlStatistic, Data_FeatureProperties_Units.Find(controlStatistic.Category, setpointUnit)),
                        rampRate),
                        Data_FeatureProperties_Units.Find(Data_Category.TimeInterval, timeUnits == 0 ? 3 : timeUnits));
        }
    }
}
