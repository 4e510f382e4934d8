#nullable enable

using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Sprache;
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using static Cyvira.Core.Util.ObjectUtil;

namespace Cyvira.Core.Commands.BASIS
{
    /// <summary>
    /// A control interface for managing devices, such as device control types, setpoints, and valve parameters.
    /// </summary>
    public class Control : IControl, ICommandGroup
    {
        private readonly BASISDevice Device;
        private const int _ramp100percent = 1000000000;
        private const int _rampMultiplier = 10000000;

        /// <summary>
        /// Provides a query operation to read the device's PI (Proportional-Integral) values.
        /// </summary>
        /// <value>
        /// A query object that, when executed, returns the device's PI values.
        /// </value>
        /// <remarks>
        /// The returned BasisPI object is initially read by this property and then used
        /// and further may be used to query the device to confirm.
        /// </remarks>
        public Query<BasisPI> ReadPI { get; }

        /// <summary>
        /// Provides a query operation to read the device's available control types.
        /// </summary>
        /// <value>
        /// A query object that, when executed, returns the device's control types.
        /// </value>
        /// <remarks>
        /// The returned ControlType object is initially read by this property and then used
        /// and further may be used to query the device to confirm.
        /// </remarks>
        public Query<ImmutableList<ControlType>> ReadAvailableTypes { get; }

        /// <summary>
        /// Gets the option containing the device's control type.
        /// </summary>
        /// <value>
        /// An option object that represents the device's control type.
        /// </value>
        public Option<ControlType> Type = ControlType.Statistic(FeatureProperties.Statistics.Find(37));

        /// <summary>
        /// Provides a query operation to read the device's setpoint value.
        /// </summary>
        /// <value>
        /// A query object that, when executed, returns the device's setpoint value.
        /// </value>
        /// <remarks>
        /// The returned setpoint value is initially read by this property and then used
        /// and further may be used to query the device to confirm.
        /// </remarks>
        public Query<Reading> ReadSetpoint { get; }

        /// <summary>
        /// Provides a query operation to read a BASIS device's control type.
        /// </summary>
        /// <value>
        /// A query object that, when executed, returns the device's control type as an option containing a ControlType value.
        /// </value>
        public Query<ControlType> ReadType { get; }

        /// <summary>
        /// Gets or sets the current valve drive as a percentage from the BASIS device.
        /// </summary>
        /// <value>
        /// A double value representing the current valve drive as a percentage.
        /// </value>
        public Query<double> ReadValveDriveInstant { get; }

        public Query<SetpointSource> ReadSetpointSource { get; }
        public Query<double> ReadValveDriveOffsetPercent { get; }

        /// <summary>
        /// Gets the option containing the value of the maximum Ramp Rate that the control process should operate according to.
        /// </summary>
        /// <value>
        /// A tuple containing a Reading object representing the maximum ramp rate value and a UnitOfMeasure object representing the unit of measure for the ramp rate.
        /// </value>
        public Query<(Reading, UnitOfMeasure)> ReadSetpointMaxRampRate { get; }

        /// <summary>
        /// Checks if the BASIS device has a Totalizer Batch.
        /// </summary>
        /// <value>A Task that represents the asynchronous operation. The result will be a boolean indicating whether the device has a Totalizer Batch.</value>
        public Query<bool> HasTotalizerBatch { get; }

        /// <summary>
        /// Is valve override hold, also known as the freeze function.
        /// </summary>
        /// <value>
        /// A boolean value indicating whether the valve is overridden and held.
        /// </value>
        /// <remarks>
        /// This property determines whether the valve is being overridden and held steady by an external factor,
        /// rather than its normal control mechanism. It returns a boolean value indicating the override status,
        /// where true means the valve is overridden and held, and false means the normal control mechanism is in effect.
        /// This allows applications to monitor and manage specific valve control cases.
        /// </remarks>
        public Query<bool> IsValveOverrideHold { get; }

        /// <summary>
        /// Gets the current valve drive setpoint.
        /// </summary>
        /// <returns>The current valve drive setpoint.</returns>
        public Query<Reading> ReadValveDriveSetpoint { get; }

        /// <summary>
        /// Gets the reading of the totalizer batch.
        /// </summary>
        /// <value>
        /// A <see cref="Reading"/> object that represents the reading of the totalizer Batch.
        /// </value>
        public Query<Reading> ReadTotalizerBatch { get; }

        /// <summary>
        /// Gets the option containing whether the device has optimization capabilities.
        /// </summary>
        /// <value>
        /// A boolean value representing the device's optimization settings.
        /// </value>
        public Query<bool> IsOptimizationSupported { get; }

        /// <summary>
        /// Gets the option containing the available setpoint sources for the device.
        /// </summary>
        /// <value>
        /// An <see cref="ImmutableList{T}"/> of <see cref="Named{T}"/> containing available setpoint sources.
        /// </value>
        /// <remarks>
        /// The SetpointSource enum provides values for the different sources of setpoint values,
        /// such as digital serial, analog voltage, or the instrument front panel.
        /// This property returns the list of unique sources that the device can use for setpoint values.
        /// </remarks>
        public Query<ImmutableList<Named<SetpointSource>>> ReadAvailableSetpointSources { get; }

        /// <summary>
        /// Gets the optimization control properties.
        /// </summary>
        public ControlOptimization Optimization { get; }

        /// <summary>
        /// Gets the BASIC device control.
        /// </summary>
        /// <remarks>This interface enables the interaction with a BASIC device to control its operation.</remarks>
        public Control(BASISDevice device)
        {
            Device = device;

            ReadSetpointSource = new(async () =>
            {
                // The register integer is cast straight to the enum. Values with no named member
                // pass through without error.
                return (SetpointSource)await Device.ReadInteger(RegisterID.COMMAND_SETPOINT_SOURCE);
            });

            // This is a fixed list with no device read, and the labels are display text only.
            ReadAvailableSetpointSources = new(async () => new[]
            {
                ObjectUtil.Named(SetpointSource.Digital, "Digital (Saved to Flash)"),
                ObjectUtil.Named(SetpointSource.Analog, "Analog"),
                ObjectUtil.Named(SetpointSource.FrontPanel, "Digital")
            }.ToImmutableList());

            ReadSetpoint = new(async () =>
            {
                // The setpoint is taken from a full data frame read: the first entry whose
                // statistic ID is 37, the same ID that Type is built from. A missing entry or an
                // entry without a value throws.
                var measurement = (await Device.DataFrame.Read.Run()).Data.FirstOrDefault(x => x.Info.Statistic.ID == 37);
                if (measurement == null || !measurement.ToReading().HasValue(out var value))
                {
                    throw new Exception($"Failed to read setpoint value");
                }

                return value;
            });                                      

            // A nonzero batch size counts as having a totalizer batch, so a batch size of 0 reads
            // as false.
            HasTotalizerBatch = new(async () => await Device.ReadInteger32Unsigned(RegisterID.TOTALIZER_BATCH) != 0);

            ReadTotalizerBatch = new(async () =>
            {               
                // The batch register value is reported unchanged, in the default unit of the
                // totalizer statistic 9.
                var volumeUnit = await Device.Measurement.ReadDefaultUnit.ResultOrRun(FeatureProperties.Statistics.Find(9));
                uint volumetricBatchValue = await Device.ReadInteger32Unsigned(RegisterID.TOTALIZER_BATCH);
                return new Reading(9, volumeUnit.ID, volumetricBatchValue);
            });

            // These are fixed answers with no device I/O. Only statistic 5, the one the ramp rate
            // parser also uses, is ever reported.
            ReadType = new(async () => await Task.FromResult(ControlType.Statistic(FeatureProperties.Statistics.Find(5))));
            ReadAvailableTypes = new(async () => await Task.FromResult(new[] { ControlType.Statistic(FeatureProperties.Statistics.Find(5)) }.ToImmutableList()));

            ReadSetpointMaxRampRate = new(async () =>
            {
                // The "SR" query is sent only under protocol version 2. The device is switched to
                // version 2 when needed and is left there afterwards.
                var protocolVersion = await Device.DataFrame.ProtocolVersion.Run();
                if (protocolVersion != 2)
                {
                    await Device.DataFrame.ProtocolVersion.Run(2);
                }

                // The reply must hold four tokens: device ID, ramp rate, setpoint unit name and
                // time unit number. A reply that does not match makes Parse throw.
                var parser = SetpointRampRateParser;

                string readMaxRampRate = await Device.Transact("SR");


                return parser.Parse(readMaxRampRate);

            });
            // The register holds hundredths of a percent, so 2550 reads as 25.5. The cast to
            // double keeps the fraction that integer division would drop.
            ReadValveDriveInstant = new(async () => await Device.ReadInteger(RegisterID.VALVE_DRIVE_BY_CURRENT) / (double)100);

            ReadPI = new(async () =>
            {
                var info = await Device.ManufactureInfo.Read.ResultOrRun();
                // Firmware 2.8.0 and later keeps the gains in registers. Older firmware answers
                // the text commands "RX" and "RY".
                if (info.Version.AtLeast(2, 8, 0))
                {
                    uint p = await Device.ReadIntegerUnsigned(RegisterID.P_GAIN);
                    uint I = await Device.ReadIntegerUnsigned(RegisterID.I_GAIN);
                    return new BasisPI((int)p, (int)I);
                }
                else
                {
                    var pRead = await Device.Transact("RX");
                    var iRead = await Device.Transact("RY");
                    // Each reply must contain '=', and the text after the first '=' must be an
                    // integer. Otherwise this throws.
                    if (!int.TryParse(pRead.Split('=')[1], out int p))
                    {
                        throw new Exception("Failed to read P gain value");
                    }
                    if (!int.TryParse(iRead.Split('=')[1], out int I))
                    {
                        throw new Exception("Failed to read I gain value");
                    }
                    return new BasisPI(p, I);
                }

            });
            IsValveOverrideHold = new(async () => await Device.ReadInteger(RegisterID.FROZEN_VALVE_FLAG) != 0);
            ReadValveDriveSetpoint = new(async () =>
            {
                var firmware = await Device.ManufactureInfo.Read.ResultOrRun();
                var info = new MeasurementInfo(FeatureProperties.Statistics.Find(45), Option.Some(FeatureProperties.Units.Find(Category.ValveDrive, 63)));
                // Firmware before 2.8.0 is never queried, and a level of 0 is returned.
                if (!firmware.Version.AtLeast(2, 8, 0))
                {
                    return new Reading(info, 0);
                }

                // The register uses the same hundredths-of-a-percent scaling as the instant valve
                // drive.
                var value = await Device.ReadInteger(RegisterID.VALVE_DRIVE_CURRENT_SETPOINT) / (double)100;

                return new Reading(info, value);
            });
            IsOptimizationSupported = new(async () => await Task.FromResult(false));
            // Same hundredths-of-a-percent scaling as the other valve drive registers.
            ReadValveDriveOffsetPercent = new(async () => await Device.ReadInteger(RegisterID.VALVE_DRIVE_OFFSET) / (double)100);
        }

        /// <summary>
        /// Refreshes the state of the device by updating the setpoint, valve drive, and setpoint source values.
        /// </summary>
        /// <remarks>
        /// This method is used to ensure that the device has the most recent values for its setpoint,
        /// valve drive, and setpoint source properties. The updated values are then available for
        /// subsequent operations.
        /// </remarks>
        /// <returns>
        /// Task representing the asynchronous operation.
        /// </returns>
        public async Task Refresh()
        {
            // Nothing is refreshed unless Type holds a control type that has a control statistic.
            if (Type.HasValue(out var type) && type.HasControl(out var c))
            {
                await ReadSetpoint.Refresh();
                await ReadValveDriveInstant.Refresh();
                await ReadSetpointSource.Refresh();
            }
        }

        /// <summary>
        /// Sets the PI (proportional-integral) values of the device.
        /// </summary>
        /// <param name="value">The PI values to be set.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        /// <remarks>
        /// The method retrieves the device information and checks if the version is at least 2.7.0. If so, it writes the P and I values
        /// to the respective registers. Otherwise, it uses a different approach by transacting commands to set the P and I values.
        /// </remarks>
        public async Task SetPIValues(BasisPI value)
        {
            var info = await Device.ManufactureInfo.Read.ResultOrRun();

            // Firmware 2.7.0 and later takes the gains as register writes. Older firmware gets the
            // "WX=" and "WY=" text commands.
            if (info.Version.AtLeast(2, 7, 0))
            {
                // Gains are narrowed to ushort, so only values from 0 to 65535 reach the registers
                // unchanged.
                await Device.Write(RegisterID.P_GAIN, (ushort)value.P);
                await Device.Write(RegisterID.I_GAIN, (ushort)value.I);
            }
            else
            {
                await Device.Transact($"WX={value.P}");
                await Device.Transact($"WY={value.I}");
            }
        }
                
        /// <summary>
        /// Writes the setpoint value to the device.
        /// </summary>
        /// <param name="value">The value of the setpoint in the <see cref="double"/> format</param>
        /// <returns>Tasks representing the asynchronous operation.</returns>
        /// <remarks>
        /// Writing the setpoint value generally means to write the value to a controller.
        /// </remarks>
        public async Task WriteSetpoint(double value)
        {
            // When Type holds no value, nothing is written and no error is raised.
            if (Type.HasValue(out var type))
            {
                if (!type.HasControl(out var controlStatistic))
                {
                    throw new Exception("Device is not a controller.");
                }

                await WriteSetpoint(new Reading(new MeasurementInfo(controlStatistic), value));
            }
        }

        /// <summary>
        /// Writes the setpoint value and reads the current setpoint from the device.
        /// </summary>
        /// <param name="value">The value of the setpoint in the <see cref="double"/> format</param>
        /// <returns>A <see cref="Task{Reading}"/> representing the setpoint value read from the device.</returns>
        /// <remarks>
        /// This method is used to write the setpoint value to a controller and then read the current setpoint from the device.
        /// </remarks>
        public async Task<Reading> WriteReadSetpoint(double value)
        {
            // When Type holds no value, the write is skipped but the setpoint is still read back.
            if (Type.HasValue(out var type))
            {
                if (!type.HasControl(out var controlStatistic))
                {
                    throw new Exception("Device is not a controller.");
                }

                await WriteSetpoint(new Reading(new MeasurementInfo(controlStatistic), value));
            }

            return await ReadSetpoint.Run();
        }

        /// <summary>
        /// Writes the setpoint value to the device and then reads the value back.
        /// </summary>
        /// <param name="reading">The value of the setpoint in the <see cref="Reading"/> format</param>
        /// <returns>Tasks representing the asynchronous operation.</returns>
        /// <remarks>
        /// This method is an alternative to <see cref="WriteReadSetpoint(double)"/> to allow users to specify a setpoint in a different location.
        /// </remarks>
        public async Task<Reading> WriteReadSetpoint(Reading reading)
        {
            if (Type.HasValue(out var type))
            {
                if (!type.HasControl(out var controlStatistic))
                {
                    throw new Exception("Device is not a controller.");
                }

                // The reading is passed through unchanged, including its unit, so a unit ID of 63
                // is still treated as a percentage.
                await WriteSetpoint(reading);
            }

            return await ReadSetpoint.Run();
        }

        /// <summary>
        /// Not supported, as BASIS devices can only control mass flow.
        /// </summary>
        /// <param name="value">The control type to be set for the BASIS device.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public Task WriteType(ControlType value)
        {
            // This always throws, whatever control type is passed.
            throw new Exception("BASIS devices can only control mass flow");
        }

        /// <summary>
        /// Writes the setpoint source to the device.
        /// </summary>
        /// <param name="setpointSource">The setpoint source to be written.</param>
        /// <returns>
        /// A Task representing the asynchronous operation of writing the setpoint source to the device.
        /// </returns>
        /// <remarks>
        /// The <paramref name="setpointSource"/> parameter determines the source of the setpoint value used for controlling the device.
        /// This method writes the specified setpoint source to the device, updating its configuration accordingly.
        /// </remarks>
        public async Task WriteSetpointSource(SetpointSource setpointSource)
        {
            await Device.Write(RegisterID.COMMAND_SETPOINT_SOURCE, (int)setpointSource);
        }

        /// <summary>
        /// Not supported, as BASIS devices can only control mass flow.
        /// </summary>
        /// <param name="value">The control type to be written.</param>
        /// <returns>
        /// A task representing the asynchronous operation.
        /// </returns>
        /// <remarks>
        /// This method is here to provide ReadWrite operation for the behavior that the Interface expects.
        /// </remarks>
        public Task<ControlType> WriteReadType(ControlType value)
        {
            // This always throws, whatever control type is passed.
            throw new Exception("BASIS devices can only control mass flow");
        }

        /// <summary>
        /// Writes the setpoint with the specified value.
        /// </summary>
        /// <param name="value">The new value of the setpoint in the <see cref="Reading"/> format.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        public async Task WriteSetpoint(Reading value)
        {            
            // Both the setpoint value and the mass flow scale must be present, or RequireValue
            // throws before the device is touched.
            double setpointValue = value.Value.RequireValue("Setpoint value was missing.");
            double scaleValue = (await Device.Measurement.ReadMassFlowScale()) .Value .RequireValue("Setpoint Scale was missing.");
            // The setpoint source is checked before any write. Both the no-setpoint source and the
            // enum's default value are rejected.
            var setpointSource = await ReadSetpointSource.ResultOrRun();

            if (setpointValue < 0)
            {
                throw new Exception("Setpoint must be greater than zero.");
            }

            if (setpointSource == SetpointSource.NoSetpoint)
            {
                throw new Exception("Device is not a controller.");

            }
            else if (setpointSource == default(SetpointSource))
            {
                throw new Exception("Setpoint source must be digital serial.");
            }

            // A unit ID of 63 is handled as a percentage of the mass flow scale. For example, 25
            // with a scale of 200 becomes 0.25 * 200 = 50. Any other unit is sent as given.
            if (value.Info.Unit.HasValue(out var unit) && unit.ID == UnitOfMeasure.Percent_Full_Scale)
            {
                var conversion = setpointValue / 100.0;
                setpointValue = scaleValue * conversion;
            }

            var firmware = await Device.ManufactureInfo.Read.ResultOrRun();

            // The "S <value>" command in engineering units is used only when firmware is at least
            // 2.7.0 and the data frame protocol already reports version 2. Unlike the ramp rate
            // calls, this method does not switch the protocol version.
            if(firmware.Version.AtLeast(2, 7, 0) && await Device.DataFrame.ProtocolVersion.Run() == 2)
            {
                await Device.Transact($"S {setpointValue.ToString(CultureInfo.InvariantCulture)}");
            }
            else
            {
                // Older firmware, or any protocol version other than 2, takes the setpoint as a
                // bare count scaled so that full scale is 4000. For example, a scale of 200 and a
                // setpoint of 50 gives 50 / 200 * 4000 = 1000, sent as "1000". The value is
                // rounded first, so the text always parses as an integer.
                var rounded = Math.Round(setpointValue / scaleValue * 4000);
                var counts = int.Parse(rounded.ToString());          
                await Device.Transact($"{counts}");
            }
        }

        /// <summary>
        /// Asynchronously writes the setpoint maximum ramp rate to the device.
        /// </summary>
        /// <param name="reading">The ramp rate value to be set.</param>
        /// <returns>Task representing the asynchronous operation.</returns>
        public async Task WriteSetpointMaxRampRate(Reading reading)
        {
            // Compatibility is 3.0.0
            var firmware = await Device.ManufactureInfo.Read.ResultOrRun();
            // On firmware before 3.0.0 this returns without writing anything and without raising
            // an error.
            if (!firmware.Version.AtLeast(3, 0, 0))
            {
                return;
            }

            // As in the ramp rate query, "SR" needs protocol version 2, and the device is left on
            // version 2.
            var protocolVersion = await Device.DataFrame.ProtocolVersion.Run();
            if (protocolVersion != 2)
            {
                await Device.DataFrame.ProtocolVersion.Run(2);
            }

            if (!reading.Value.HasValue(out var rampRate))
            {
                throw new Exception("No valid ramp rate was specified");
            }

            // BASIS Control ramp is only mass flow units

            int rampRateUnits = reading.Info.Unit.HasValue(out var unit) ? unit.ID : 3;

            await Device.Transact($"SR {NumUtil.ToStringFull(rampRate, 0)} {rampRateUnits}");
        }

        /// <summary>
        /// Writes the volumetric batch size to the deivce and reads the volumetric flow batch.
        /// </summary>
        /// <param name="value">The volumetric flow batch size.</param>
        /// <returns>The totalizer batch reading read back from the device.</returns>
        public async Task<Reading> WriteReadTotalizerBatch(double value)
        {
            // Reading back after the write returns the batch size the device actually stored.
            await Device.Totalizer.SetBatchSize(value);
            return await ReadTotalizerBatch.Run();
        }

        /// <summary>
        /// Sets the valve drive setpoint.
        /// </summary>
        /// <param name="overrideLoop">A boolean value indicating whether to enable loop override.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task SetValveDriveSetpoint(bool overrideLoop)
        {
            // 1 holds the valve at the drive level and 0 returns it to normal control. The read
            // that follows updates IsValveOverrideHold.
            int writeValue = overrideLoop ? 1 : 0;
            await Device.Write(RegisterID.FROZEN_VALVE_FLAG, writeValue);
            await IsValveOverrideHold.Run();
        }

        /// <summary>
        /// Setting valve drive level as a setpoint. This will set the valve drive loop as a percentage.
        /// </summary>
        /// <param name="valueAsPercent">The valve drive setpoint as a percent value from 0-100 percent</param>
        /// <param name="overrideLoop">Do you want to override the loop, the default is 'true'</param>
        /// <returns>
        /// Task representing the asynchronous operation
        /// </returns>
        public async Task SetValveDriveSetpoint(double valueAsPercent, bool overrideLoop = true)
        {
            if (valueAsPercent < 0 || valueAsPercent > 100)
            {
                throw new Exception("Valve drive setpoint must be between 0-100.");
            }

            // This is the inverse of the register scaling: 25.5 percent is written as 2550, and
            // the 0 to 100 range maps to 0 to 10000. The cast truncates, so 12.345 becomes 1234.
            int valueInt = (int)(valueAsPercent * 100);

            // The drive level is written before the hold flag, so the register already holds the
            // new level when the hold is applied.
            await Device.Write(RegisterID.VALVE_DRIVE_CURRENT_SETPOINT, valueInt);
            await SetValveDriveSetpoint(overrideLoop);
            await ReadValveDriveSetpoint.Run();
        }

        /// <summary>
        /// Writes the valve drive offset (0-100 percent, stored in hundredths) and reads it back.
        /// </summary>
        public async Task<double> WriteReadValveDriveOffsetPercent(double value)
        {
            if (value < 0 || value > 100)
            {
                throw new Exception("Valve drive offset must be between 0-100.");
            }

            await Device.Write(RegisterID.VALVE_DRIVE_OFFSET, (int)Math.Round(value * 100));
            return await ReadValveDriveOffsetPercent.Run();
        }

        /// <summary>
        /// Parses the device's reply to the setpoint ramp rate query.
        /// </summary>
        // <Device ID><space><ramp rate><space><Setpoint units><space><Time units><return>
        private static Parser<(Reading, UnitOfMeasure)> SetpointRampRateParser =>
            from _deviceID in ParseUtil.VisibleToken(ParseUtil.VisibleString)
            from rampRate in ParseUtil.VisibleToken(ParseUtil.Double)
            from setpointUnits in ParseUtil.VisibleToken(ParseUtil.VisibleString)
            from timeUnits in ParseUtil.VisibleToken(ParseUtil.Int)
            select (new Reading(
                                new MeasurementInfo(
                                    FeatureProperties.Statistics.Find(5),
                                    Option.Some(FeatureProperties.Units.MassFlow.Table.First(z => string.Equals(z.Name, setpointUnits.Trim(), StringComparison.InvariantCultureIgnoreCase)))
                                ),
                                rampRate
                            ),
                            FeatureProperties.Units.Find(Category.TimeInterval, timeUnits == 0 ? 3 : timeUnits));
    }
}
