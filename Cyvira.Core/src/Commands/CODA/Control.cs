/*
 * Exposes the control loop of a CODA device: setpoint, control type, setpoint source, PID gains,
 * valve offset, valve drive and override, ramp rate and power-up setpoint. Each read is a Query
 * built in the constructor that reads registers through Device.ReadFloat or ReadInteger. Writes go
 * through Device.WriteFloat and Device.SpecialCommand, and several then rerun the related queries.
 * Valve-drive features are gated on the firmware version from Device.ManufactureInfo: major 2 from
 * 2.21.21, or major 4 from 4.1.5. Controller status comes from Device.ConsiderController when it
 * holds true, otherwise from register 1133.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.Core.Devices;
using NLog;
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Cyvira.Core.Commands.CODA
{
    public class Control : IControl, ICommandGroup
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The device every register access goes through; it also reaches the ManufactureInfo,
        /// Flow, Measurement, Totalizer and Control groups used below.
        /// </summary>
        private readonly CODADevice Device;

        public Query<ControlType> ReadType { get; }

        public Query<ImmutableList<ControlType>> ReadAvailableTypes { get; }

        public Query<CodaPID> ReadPID { get; }

        public Query<bool> ReadIsController { get; }

        public Query<float> ReadValveOffset { get; }

        public Query<float> ReadValveDrive { get; }

        public Query<double> ReadValveDriveOffsetPercent { get; }

        public Query<Reading> ReadTotalizerBatch { get; }

        public Query<bool> HasTotalizerBatch { get; }

        public Query<ImmutableList<Named<SetpointSource>>> ReadAvailableSetpointSources { get; }

        /// <summary>
        /// Labels Digital as "Digital", while ReadAvailableSetpointSources labels the same value
        /// "Serial".
        /// </summary>
        public ImmutableList<Named<SetpointSource>> AvailableSetpointSources = ImmutableList.ToImmutableList(
            new[]
            {
                ObjectUtil.Named(SetpointSource.Digital, "Digital"),
                ObjectUtil.Named(SetpointSource.Analog, "Analog")
            });

        /// <summary>
        /// SetValveOverride sends these enum values unchanged as the argument of special command
        /// 16.
        /// </summary>
        public ImmutableList<Named<CODAValveOverride>> AvailableValveOverrides = ImmutableList.ToImmutableList(
            new[]
            {
                ObjectUtil.Named(CODAValveOverride.Cancel, "Cancel/Clear"),
                ObjectUtil.Named(CODAValveOverride.Close, "Close"),
                ObjectUtil.Named(CODAValveOverride.Open, "Open"),
                ObjectUtil.Named(CODAValveOverride.Hold, "Hold"),
                ObjectUtil.Named(CODAValveOverride.DirectDrive, "Direct Drive"),
            });

        public Query<SetpointMode> ReadSetpointMode { get; }

        /// <summary>
        /// Builds the Reading from the statistic ReadType reports, falling back to statistic 990
        /// when there is none. WriteSetpoint reads the type again and throws "Device is not a
        /// controller." in that case, so on a meter this call throws rather than writing.
        /// </summary>
        public async Task<Reading> WriteReadSetpoint(double value)
        {
            var controlType = await ReadType.ResultOrRun();

            var info = controlType.HasControl(out Statistic stat)
                ? stat
                : FeatureProperties.Statistics.Find(990);

            await WriteSetpoint(new Reading(info.ID, value));

            // The setpoint is read back from the device rather than echoing the written value.
            return await ReadSetpoint.Run();
        }

        public Query<SetpointSource> ReadSetpointSource { get; }

        public Query<Option<CODAValveOverride>> ValveOverride { get; }

        public Query<Reading> ReadSetpoint { get; }

        public Query<bool> IsOptimizationSupported { get; }

        public ControlOptimization Optimization { get; }

        public Control(CODADevice device)
        {
            Device = device;

            // These are the same three registers SetPIDValues writes. They are read one after
            // another, so a failure on any of them fails the whole query.
            ReadPID = new Query<CodaPID>(async () =>
            {
                var p = await Device.ReadFloat(1120);
                var i = await Device.ReadFloat(1122);
                var d = await Device.ReadFloat(1124);
                return new CodaPID(p, i, d);
            });

            // Decides in this order: controller or not, then register 1131 for valve-drive
            // control, then register 1132 for the flow variable.
            ReadType = new Query<ControlType>(async () =>
            {
                var isController = false;

                // Only a ConsiderController value of true short-circuits. False or absent falls
                // through to the register, where only 1 counts. ReadIsController tests > 0
                // instead, so a register value of 2 counts as a controller there but not here.
                if (Device.ConsiderController.HasValue(out var isCtrl) && isCtrl)
                {
                    isController = isCtrl;
                }
                else
                {
                    isController = await Device.ReadInteger(1133) == 1;
                }

                if (!isController)
                {
                    return ControlType.None;
                }

                // Register 1131 is the register ValveOverride reads, and WriteType selects
                // valve-drive control by sending 5 with special command 16.
                var varType = await Device.ReadInteger(1131);
                if (varType == 5)
                {
                    return ControlType.Statistic(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.ValveDriveSetpoint));
                }

                // Values other than 0, 1 and 2 throw. That also fails ReadSetpoint, WriteSetpoint
                // and WriteReadType, which await this query.
                var codaTypeID = await Device.ReadInteger(1132);

                switch (codaTypeID)
                {
                    case 0:
                        return ControlType.Statistic(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.CODAMassFlowSetpoint));
                    case 1:
                        return ControlType.Statistic(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.CODAVolFlowSetpoint));
                    case 2:
                        return ControlType.Statistic(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.CODAStdVolFlowSetpoint));
                    default:
                        throw new Exception("Unexpected loop control variable type");
                }
            });

            // Statistics 996 and 995 are always offered; 45 and 998 are added only on newer
            // firmware. For example, 2.21.21 gets 45 but not 998, 4.6.0 gets both, and any major
            // other than 2 or 4 gets neither.
            ReadAvailableTypes = new Query<ImmutableList<ControlType>>(async () =>
            {
                var availableTypes = new ControlType[]
                {
                    ControlType.Statistic(FeatureProperties.Statistics.Find(996)),
                    ControlType.Statistic(FeatureProperties.Statistics.Find(995)),
                }.ToList();

                var manufactureInfo = await Device.ManufactureInfo.Read.ResultOrRun();
                var version = manufactureInfo.Version;

                if ((version.Major == 2 && version.AtLeast(2, 21, 21)) || (version.Major == 4 && version.AtLeast(4, 1, 5)))
                {
                    availableTypes.Add(ControlType.Statistic(FeatureProperties.Statistics.Find(45))); // valve drive based
                }

                if ((version.Major == 2 && version.AtLeast(2, 26, 0)) || (version.Major == 4 && version.AtLeast(4, 6, 0)))
                {
                    availableTypes.Add(ControlType.Statistic(FeatureProperties.Statistics.Find(998)));
                }

                return ImmutableList.ToImmutableList(availableTypes);
            });

            // A fixed list with no device access; Task.Run only gives the lambda something to
            // await.
            ReadAvailableSetpointSources = new Query<ImmutableList<Named<SetpointSource>>>(async () =>
            {
                return await Task.Run(() =>
                {
                    return ImmutableList.ToImmutableList(new[] {
                        ObjectUtil.Named<SetpointSource>(SetpointSource.Digital, "Serial"),
                        ObjectUtil.Named<SetpointSource>(SetpointSource.Analog, "Analog") });
                });
            });

            // Any exception is logged and turned into false, so a failed read makes ReadSetpoint
            // and ValveOverride treat the device as a meter.
            ReadIsController = new Query<bool>(async () =>
            {
                Logger.Info("Reading controller data on CODA Device {deviceID}", Device.DeviceID);

                try
                {
                    var raw = false;

                    if (Device.ConsiderController.HasValue(out var isCtrl) && isCtrl)
                    {
                        raw = isCtrl;
                    }
                    else
                    {
                        raw = await Device.ReadInteger(1133) > 0;
                    }

                    Logger.Info("CODA Device {deviceID} returned as IsController: {raw}", Device.DeviceID, raw);

                    return raw;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error encountered reading controller data on CODA Device {deviceID}", Device.DeviceID);
                }

                return false;
            });

            // Raw fraction as stored; ReadValveDriveOffsetPercent scales it.
            ReadValveOffset = new Query<float>(async () =>
            {
                return await Device.ReadFloat(1126);
            });

            // Returns -1 on firmware below the valve-drive threshold instead of reading. Otherwise
            // register 1219 holds a fraction that is scaled to percent, so 0.42 becomes 42. Majors
            // other than 2 and 4 always take the read.
            ReadValveDrive = new Query<float>(async () =>
            {
                var manufactureInfo = await Device.ManufactureInfo.Read.ResultOrRun();
                var version = manufactureInfo.Version;

                if ((version.Major == 2 && !version.AtLeast(2, 21, 21)) || (version.Major == 4 && !version.AtLeast(4, 1, 5)))
                {
                    return -1f;
                }

                var raw = await Device.ReadFloat(1219);

                return raw * 100;
            });

            // Register value 1 maps to enum value 0; every other value, including 0, maps to enum
            // value 1.
            ReadSetpointSource = new Query<SetpointSource>(async () =>
            {
                var raw = await Device.ReadInteger(1130);

                return (SetpointSource)(raw == 1 ? 0 : 1);
            });

            // Always Positive; the device is never asked.
            ReadSetpointMode = new Query<SetpointMode>(async () =>
            {
                return await Task.Run(() =>
                {
                    return SetpointMode.Positive;
                });
            });

            // Meters get a fixed zero reading. Valve-drive control returns the valve drive
            // percent. Otherwise the query reads register 1012 and labels it with the control
            // statistic and that statistic's default unit. ReadType is run twice on this last
            // path, so it costs two extra device round trips.
            ReadSetpoint = new Query<Reading>(async () =>
            {
                var isController = await ReadIsController.ResultOrRun();
                if (!isController)
                {
                    Logger.Info("CODA Device {deviceID} is a meter, getting default setpoint measurement of zero.", Device.DeviceID);

                    return new Reading(37, 0);
                }
                Logger.Info("CODA Device {deviceID} is a controller, reading setpoint.", Device.DeviceID);

                var controlType = await this.ReadType.Run();

                // On firmware where ReadValveDrive returns -1, that -1 becomes the setpoint value
                // here.
                if (controlType.HasControl(out Statistic ctrlStat) && ctrlStat.ID == 45) // valve drive based control
                {
                    var info = new MeasurementInfo(45, 63);
                    var val = await this.ReadValveDrive.Run();

                    return new Reading(info, val);
                }

                var setpt = await Device.ReadFloat(1012);

                Logger.Info("CODA Device {deviceID} returned as setpoint: {setpt}", Device.DeviceID, setpt);

                // The type is fetched again rather than reusing controlType, so a type change
                // between the two reads is what the exception guards against.
                if (!(await this.ReadType.Run()).HasControl(out Statistic controlStat))
                {
                    throw new Exception("Unexpected setpoint control type");
                }

                var uom = await Device.Measurement.ReadDefaultUnit.Run(controlStat);

                return Option.RequireValue(Option.Some(new Reading(controlStat.ID, uom.ID, setpt)), "Failed to convert setpoint measurement to reading.");
            });

            // Uses the constructor parameter, which is the same object as Device. Any integer in
            // register 1131 is cast, including values not listed in AvailableValveOverrides.
            ValveOverride = new Query<Option<CODAValveOverride>>(async () =>
            {
                var manufactureInfo = await device.ManufactureInfo.Read.ResultOrRun();
                var version = manufactureInfo.Version;
                var isController = await ReadIsController.ResultOrRun();

                // The version check here is a single AtLeast(2, 21, 6) with no major-version
                // split, unlike the valve-drive checks elsewhere.
                if (!isController || !version.AtLeast(2, 21, 6))
                {
                    return Option<CODAValveOverride>.None;
                }
                var val = await device.ReadInteger(1131);
                return (CODAValveOverride)val;
            });

            // Always false, with no device access.
            IsOptimizationSupported = new Query<bool>(async () =>
            {
                return await Task.FromResult(false);
            });

            // Register 1126 holds the offset as a fraction, like the drive registers 1018 and
            // 1219, so 0.05 reads as 5 percent.
            ReadValveDriveOffsetPercent = new Query<double>(async () => await ReadValveOffset.Run() * 100.0);
        }

        /// <summary>
        /// The reading's statistic, not the device's type, chooses between register 1012 and the
        /// valve-drive path in WriteSetpoint.
        /// </summary>
        public async Task<Reading> WriteReadSetpoint(Reading value)
        {
            await WriteSetpoint(value);

            return await ReadSetpoint.Run();
        }

        /// <summary>
        /// Checks run in order: controller type, digital source, value present, full scale present,
        /// then 0 ≤ value ≤ full scale. Full scale is fetched before the range checks, so a missing
        /// full scale fails even for a negative value. With full scale 10, a value of 12 throws.
        /// </summary>
        public async Task WriteSetpoint(Reading value)
        {
            var type = await this.ReadType.ResultOrRun();

            if (!type.HasControl(out Statistic typeStat))
            {
                throw new Exception("Device is not a controller.");
            }

            var setptSrc = await ReadSetpointSource.Run();

            if (setptSrc == SetpointSource.Analog)
            {
                throw new Exception("Setpoint source must be digital.");
            }

            if (!value.Value.HasValue(out var setpointValue))
            {
                throw new Exception("Setpoint value is missing.");
            }

            var fullScale = Option.RequireValue((await Device.Flow.ReadFullScale.ResultOrRun()).Value, "Setpoint Scale was missing.");

            if (setpointValue < 0)
            {
                throw new Exception("Setpoint cannot be less than zero.");
            }

            if (setpointValue > fullScale)
            {
                throw new Exception($"Setpoint must be under the full scale range for this device ({fullScale})");
            }

            // Statistic 45 sends the value to SetValveDirectDrive as a percent, but it has still
            // passed the full-scale bound, not a 0–100 bound.
            if (value.Info.Statistic.ID == 45)
            {
                await SetValveDirectDrive(setpointValue);
            }
            else
            {
                // Narrowed to float, so digits beyond single precision are lost.
                await Device.WriteFloat(1012, (float)setpointValue);
            }
        }

        /// <summary>
        /// Statistic 45 selects valve drive with special command 16 and argument 5. Any other
        /// statistic first sends 16 with argument 0, then 11 with an index: 995 gives 0, 996 gives
        /// 1, and anything else, 998 included, gives 2. A type without a control statistic sends
        /// nothing.
        /// </summary>
        public async Task WriteType(ControlType value)
        {
            if (value.HasControl(out Statistic valueStat))
            {
                if (valueStat.ID == 45)
                {
                    await Device.SpecialCommand(16, 5);
                }
                else
                {
                    var codaId = valueStat.ID == 995 ? 0 : valueStat.ID == 996 ? 1 : 2;

                    await Device.SpecialCommand(16, 0);
                    await Device.SpecialCommand(11, codaId);
                }
            }
        }

        /// <summary>
        /// Analog is sent as 1 and every other source as 0.
        /// </summary>
        public async Task WriteSetpointSource(SetpointSource setpointSource)
        {
            await Device.SpecialCommand(18, setpointSource == SetpointSource.Analog ? 1 : 0);
        }

        public async Task<ControlType> WriteReadType(ControlType value)
        {
            await WriteType(value);

            // A fresh ReadType run shows what the device actually took.
            return await ReadType.Run();
        }

        public Query<Reading> ReadValveDriveSetpoint { get; }

        public Query<bool> IsValveOverrideHold { get; }

        public Query<(Reading, UnitOfMeasure)> ReadSetpointMaxRampRate { get; }

        /// <summary>
        /// Writes the registers ReadPID reads, then sends special command 17 with argument 1 once,
        /// after all three gains.
        /// </summary>
        public async Task SetPIDValues(CodaPID value)
        {
            await Device.WriteFloat(1120, value.P);
            await Device.WriteFloat(1122, value.I);
            await Device.WriteFloat(1124, value.D);
            await Device.SpecialCommand(17, 1);
        }

        /// <summary>
        /// Takes a fraction, not a percent; WriteReadValveDriveOffsetPercent divides by 100 before
        /// calling.
        /// </summary>
        public async Task SetValveOffset(float value)
        {
            await Device.WriteFloat(1126, value);
            await Device.SpecialCommand(17, 1);
        }

        public async Task SetValveOverride(CODAValveOverride value)
        {
            Statistic stat = default;
            var manufactureInfo = await Device.ManufactureInfo.Read.ResultOrRun();
            var version = manufactureInfo.Version;
            // Whether the device is in valve-drive control is captured before the override
            // command, because that command is what changes the mode. stat is only inspected once
            // HasControl has set it.
            var wasDirect = ((version.Major == 2 && version.AtLeast(2, 21, 21)) || (version.Major == 4 && version.AtLeast(4, 1, 5)))
                && (await ReadType.Run()).HasControl(out stat) && stat.ID == 45;

            await Device.SpecialCommand(16, (int)value);

            // Leaves 50 ms between the override command and the next command or read.
            await Task.Delay(50);

            if (wasDirect)
            {
                // was using direct drive before setting override state
                // so switch back to direct drive control now that override is appropriately set
                await Device.SpecialCommand(16, 5);
            }

            // Both queries are rerun so their stored results follow the new override state; the
            // returned values are discarded here.
            await ValveOverride.Run();
            await ReadValveDrive.Run();
        }

        /// <summary>
        /// Writes the percent as a fraction to register 1018, so 42.5 becomes 0.425. On older
        /// firmware nothing is written, yet the delay and read still happen with no error.
        /// </summary>
        public async Task SetValveDirectDrive(double valueAsPercent)
        {
            var manufactureInfo = await Device.ManufactureInfo.Read.ResultOrRun();
            var version = manufactureInfo.Version;

            if ((version.Major == 2 && version.AtLeast(2, 21, 21)) || (version.Major == 4 && version.AtLeast(4, 1, 5)))
            {
                await Device.WriteFloat(1018, (float)valueAsPercent / 100);
            }

            await Task.Delay(50);
            await ReadValveDrive.Run();
        }

        /// <summary>
        /// True holds the valve where it is (override Hold); false cancels the override.
        /// </summary>
        public async Task SetValveDriveSetpoint(bool overrideLoop)
        {
            // Cancel is sent first on its own, as SetValveOverride puts a device that was in
            // direct drive back into it.
            if (!overrideLoop)
                await Device.SpecialCommand(16, (int)CODAValveOverride.Cancel);
            // With Hold, SetValveOverride still switches back to direct drive afterwards if the
            // type was valve-drive based.
            await SetValveOverride(overrideLoop ? CODAValveOverride.Hold : CODAValveOverride.Cancel);
        }

        /// <summary>
        /// Sets the direct-drive level; with overrideLoop the valve is driven at that level,
        /// otherwise the override is cancelled and normal control resumes.
        /// </summary>
        public async Task SetValveDriveSetpoint(double valueAsPercent, bool overrideLoop = true)
        {
            // Both ends are inclusive, so 0 and 100 are accepted.
            if (valueAsPercent < 0 || valueAsPercent > 100)
            {
                throw new Exception("Valve drive setpoint must be between 0-100.");
            }

            // The drive level is written before the override is chosen. With overrideLoop false
            // the bool overload runs, so Cancel is sent twice, once directly and once through
            // SetValveOverride.
            await SetValveDirectDrive(valueAsPercent);
            await (overrideLoop ? SetValveOverride(CODAValveOverride.DirectDrive) : SetValveDriveSetpoint(false));
        }

        /// <summary>
        /// The batch size is narrowed to float, then read back from the totalizer group; it throws
        /// when that read has no value.
        /// </summary>
        public async Task<Reading> WriteReadTotalizerBatch(double value)
        {
            await Device.Totalizer.SetBatchSize((float)value);
            return (await Device.Totalizer.ReadBatchSize.ResultOrRun()).ToReading().RequireValue("Failed to read totalizer batch.");
        }

        /// <summary>
        /// A value of 5 is written as 0.05f. The read-back multiplies that float by 100.0 and gives
        /// about 5.0000000745, not exactly 5.
        /// </summary>
        public async Task<double> WriteReadValveDriveOffsetPercent(double value)
        {
            await SetValveOffset((float)(value / 100.0));
            return await ReadValveDriveOffsetPercent.Run();
        }

        /// <summary>
        /// Stores the ramp as a float in register 1020, in control units per second; the reading's
        /// unit is the time base of its value (3 = ms when absent, as in the SR command).
        /// </summary>
        public async Task WriteSetpointMaxRampRate(Reading reading)
        {
            if (!reading.Value.HasValue(out var rate) || rate < 0)
            {
                throw new Exception("No valid ramp rate was specified");
            }

            var timeBase = reading.Info.Unit.HasValue(out var unit) ? unit.ID : FeatureProperties.Units.TimeInterval.ID.MilliSec;
            // Converts to units per second; for example, 30 per minute becomes 0.5. Any other
            // unit, seconds included, is passed through unchanged.
            var perSecond = timeBase switch
            {
                FeatureProperties.Units.TimeInterval.ID.MilliSec => rate * 1000.0,
                FeatureProperties.Units.TimeInterval.ID.Minute => rate / 60.0,
                FeatureProperties.Units.TimeInterval.ID.Hour => rate / 3600.0,
                FeatureProperties.Units.TimeInterval.ID.Day => rate / 86400.0,
                _ => rate
            };

            // The write is followed by the same special command 17 that the PID and offset writes
            // use.
            await Device.WriteFloat(1020, (float)perSecond);
            await Device.SpecialCommand(17, 1);
        }

        /// <summary>
        /// Stores the current setpoint as a percent of full scale. A setpoint of 2.5 with full
        /// scale 10 stores 25.
        /// </summary>
        public async Task SetPowerUpSetpoint()
        {
            var setptReading = await Device.Control.ReadSetpoint.Run();
            var fsReading = await Device.Flow.ReadFullScale.Run();

            if (!setptReading.Value.HasValue(out var setptVal))
            {
                throw new Exception("Failed to read current setpoint to save as power-up value");
            }

            if (!fsReading.Value.HasValue(out var fsVal))
            {
                throw new Exception("Failed to read current full scale value to save as power-up setpoint");
            }

            var fs = (setptVal / fsVal) * 100;

            // Narrows the double to float by formatting and parsing it with the invariant culture,
            // so the result does not depend on the machine's locale.
            var fsFloat = float.Parse(fs.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

            await Device.WriteFloat(1128, fsFloat);
            // Special command 12 with argument 0 follows the write to register 1128.
            await Device.SpecialCommand(12, 0);
        }

        /// <summary>
        /// Only PID, valve offset and setpoint are refreshed, one after another; the other queries
        /// keep their previous results.
        /// </summary>
        public async Task Refresh()
        {
            await ReadPID.Refresh();
            await ReadValveOffset.Refresh();
            await this.ReadSetpoint.Refresh();
        }
    }
}
