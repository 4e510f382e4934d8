using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Sprache;

namespace Cyvira.Core.Commands
{
    /// <summary>
    /// Provides methods to read the limited variety of data frame formats supported by Cyvira digital devices.
    /// </summary>
    public class DataFrame : IDataFrame, ICommandGroup
    {
        private readonly Device Device;
        // Pre-6v devices describe their data frame through registers and units
        private readonly LegacyDataFrame? Legacy;

        /// <summary>
        /// The data frame information query provided by this command group, which defines the meaning of the data characters returned by a device
        /// </summary>
        /// <example>
        /// If a device is configured with a data frame format of one decimal point, then the device will provide an 'A-type' data frame as shown below, where the
        /// first data column is the static '+', the second has the reported value '123.4', and the third has the reported value '12.3' (a percentage). 
        /// <code>
        /// Console.WriteLine("Acquiring data frame info");
        /// var info = await device.DataFrame.ReadInfo.Run();
        /// 
        /// Console.WriteLine("Creating data frame mapping");
        /// var data = new List&lt;string?&gt;() { "+", "123.4", "12.3" };
        /// bool success = info.TryMapToMeasurements(data, out var measurements);
        /// if (!success) { throw new Exception("Map data frame values unsuccessfully"); }
        /// 
        /// Console.WriteLine("Displaying value associated with control setpoint");
        /// var setpoint = measurements.GetMeasurementByID(YourChoiceOfStatisticId);
        /// Console.WriteLine($"Setpoint (raw): {setpoint.Original} ({setpoint.Info.Unit})");
        /// </code>
        /// </example>
        public Query<DataFrameInfo> ReadInfo { get; }
        /// <summary>
        /// The data frame format query provided by this command group, which defines the decimal precision of the non-string data types of an A-type data frame
        /// </summary>
        public Query<DataFrameFormat> ReadFormat { get; }
        /// <summary>
        /// The data frame query provided by this command group, complementary to the <see cref="ReadInfo"/> and <see cref="ReadFormat"/> queries
        /// </summary>
        /// <example>
        /// The full usage of the data frame system is described below.
        /// <code>
        /// Console.WriteLine("Reading data frame");
        /// var frame = await device.DataFrame.Read.Run();
        /// var measurements = frame.Data;
        /// 
        /// Console.WriteLine("Acquiring data frame info");
        /// var info = await device.DataFrame.ReadInfo.Run();
        /// 
        /// Console.WriteLine("Acquiring data frame format");
        /// var format = await device.DataFrame.ReadFormat.Run();
        /// 
        /// Console.WriteLine("Parsing statistics to produce measurements");
        /// Console.WriteLine($"Values (raw): {String.Join(", ", measurements.Select(m => m.Original))}");
        /// Console.WriteLine($"Values (converted): {String.Join(", ", measurements.Select(m => m.Converted))}");
        /// </code>
        /// </example>
        public Query<Cyvira.Core.Data.DataFrame> Read { get; }
        /// <summary>
        /// The data frame protocol query provided by this command group, which should only differ if the devices supports the ability to be set to a legacy mode
        /// </summary>
        public OptionInputQuery<int, int> ProtocolVersion { get; }
        /// <summary>
        /// The data frame decimals query provided by this command group, returned as an integer decimal format or 2 if absent
        /// </summary>
        public Query<int> ReadFormatDecimals { get; }

        // Constructor
        public DataFrame(Device device)
        {
            Device = device;

            // Built for every Cyvira device; ReadInfo uses it only for pre-6v firmware
            if (device.Type == DeviceType.Cyvira)
                Legacy = new(device);

            // Create read info query: 6v+ devices answer "??D*" with one "<ID> <statID> [<unitID>]" line per frame token
            ReadInfo = new(async () =>
            {
                if (!(await Device.ManufactureInfo.Read.ResultOrRun()).Version.Is6VPlus)
                    return await Legacy.ReadInfo.Run();
                var parser = ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID)).Then(_ => InfoLineParser);
                return new DataFrameInfo((await Device.TransactTableAll("??D*")).Select(line => parser.Parse(line)).ToImmutableList());
            });

            // Create read format query
            ReadFormat = new(async () =>
            {
                // Determine the data frame format from the device version and its registers
                var version = (await Device.ManufactureInfo.Read.ResultOrRun()).Version;
                // Older generation: emulate the blue board format
                if (version is not ModernDeviceVersion)
                    return DataFrameFormat.EmulateBlueBoard;
                // Modern devices before 6v: Device Register 87, bit mask 128 enables BB emulation, if the register can be read
                else if (!version.Is6VPlus)
                {
                    // If the format register cannot be read, this falls back to OriginalBlackBoard
                    // instead of failing. When it can be read, bit 128 set selects blue board
                    // emulation.
                    return (await Option.Try(async () => await Device.Registers.Read.Run(Register.FormatConfiguration))).Match(
                        () => DataFrameFormat.OriginalBlackBoard,
                        x => x.BitsEnabled(128) ? DataFrameFormat.EmulateBlueBoard : DataFrameFormat.OriginalBlackBoard);
                }
                // All 6v+ generation devices
                else
                {
                    // Acquire Device Register 87, bit mask 128 to determine if BB emulation needs to be enabled or not
                    if (RegisterUtil.BitsEnabled(await Device.Registers.Read.Run(Register.FormatConfiguration), 128))
                        return DataFrameFormat.EmulateBlueBoard;

                    // Acquire Device Register 96, bit mask 32 to see if the high resolution format is enabled
                    return RegisterUtil.BitsEnabled(await Device.Registers.Read.Run(Register.AdditionalDisplayConfiguration), 32) ?
                        DataFrameFormat.HighResolution : DataFrameFormat.OriginalBlackBoard;
                }
            });

            // Create read data query
            Read = new(async () =>
            {
                // Issue transaction to acquire data frame
                var original = await Device.TransactDataFrame();

                // Acquire all existing MeasurementInfo objects to know what measurements exist in the data frame and what characteristics they have
                var info = (await ReadInfo.ResultOrRun(BestAttempt.Default)).Info;
                // Acquire the data frame format to know if the data frame is in the special high resolution mode or not
                var format = await ReadFormat.ResultOrRun();

                // Finally produce the data frame using the raw transaction response, datainfo objects, and data frame format
                return new Data.DataFrame(Measurement.ParseMeasurements(original, info, format), original);
            });

            // Create read format decimals query
            ReadFormatDecimals = new(async () =>
            {
                // Get the one requested
                var measurement = (await Read.ResultOrRun()).Data.FirstOrDefault(m => m.Info.Statistic.ID == FeatureProperties.Statistics.ID.MassFlow);

                // Use it if possible
                return measurement is not null && !String.IsNullOrEmpty(measurement.Original) ?
                    measurement.Original.Contains('.') ? measurement.Original.Split('.')[1].Length : 0 : 2;
            });

            // Create protocol version query, which is a no-op for this command group
            ProtocolVersion = new(async _ => 
                await Task.FromResult(1));
        }

        /// <summary>
        /// Refreshes the queries that are refreshable in this specific command group
        /// </summary>
        /// <returns> An await-able task </returns>
        public async Task Refresh()
        {
            // Invalidate legacy readings
            if (Legacy is not null)
                await Legacy.Refresh();

            // Refresh all query caches
            await ReadInfo.Refresh(BestAttempt.Default);
            // Read parses with the cached ReadInfo and ReadFormat results, so those two are
            // refreshed before Read.
            await ReadFormat.Refresh(BestAttempt.Default);
            await Read.Refresh(BestAttempt.Default);
        }

        #region Private Parse Methods
        // This property defines the parser to use to parse the info string into measurement info items
        private static Parser<Data.MeasurementInfo> InfoLineParser =>
            from tokens in ParseUtil.VisibleToken(ParseUtil.Int).AtLeastOnce().Select(x => x.ToImmutableList())
            // Assuming we have at least one int (ID), it's safe to assume that the first element is an ID
            let ID = tokens[0]
            // Determine if there are enough elements in the list to know if the second element is a UOM i.e. 2
            let uom = tokens.Count > 1 ? Option.Some(tokens[1]) : Option<int>.None
            // Return the result
            select new Data.MeasurementInfo(ID, uom);
        #endregion

        #region Nested Types
        /// <summary>
        /// Builds DataFrameInfo for legacy devices from their configuration registers and unit
        /// reads. The order in which the items are added is the order of the resulting info list.
        /// </summary>
        private class LegacyDataFrame // Attempts to accurately describe the information in the data frame, which is more difficult with old devices
        {
            private readonly Device Device;
            private readonly Measurement.LegacyMeasurement LegacyMeasurement;

            /// <summary>
            /// Each run issues its register and unit reads again; Refresh re-runs it through the
            /// query.
            /// </summary>
            public Query<DataFrameInfo> ReadInfo { get; }

            public LegacyDataFrame(Device device)
            {
                Device = device;
                LegacyMeasurement = new(device);

                ReadInfo = new(async () =>
                {
                    // The device ID entry is always first and is never hidden.
                    var infos = new List<Data.MeasurementInfo>() { DeviceID };

                    // Control, pressure sensor and totalizer types are each read once here and
                    // passed to every helper that needs them, so they are not reread per field.
                    var controlType = await Device.Control.ReadType.Run();
                    var pressureSensorType = await Device.Pressure.ReadSensorType.Run();
                    var totalizerType = await Device.Totalizer.ReadType.Run();

                    (await Pressure(pressureSensorType)).IfSome(infos.Add);
                    (await Temperature()).IfSome(infos.Add);
                    (await VolumetricFlow()).IfSome(infos.Add);
                    (await MassFlow()).IfSome(infos.Add);
                    (await Setpoint(controlType)).IfSome(infos.Add);
                    (await ValveDrive(controlType)).IfSome(infos.Add);
                    (await Totalizer(totalizerType)).IfSome(infos.Add);
                    (await TotalizerTimer(totalizerType)).IfSome(infos.Add);
                    (await TotalizerAverage(totalizerType)).IfSome(infos.Add);
                    (await TotalizerPeak(totalizerType)).IfSome(infos.Add);
                    (await Gas()).IfSome(infos.Add);

                    return new DataFrameInfo(infos.ToImmutableList());
                });
            }

            public async Task Refresh()
            {
                await ReadInfo.Refresh(BestAttempt.Default);
            }

            /// <summary>
            /// Fixed statistic ID 700 with no unit of measure.
            /// </summary>
            private static Data.MeasurementInfo DeviceID => new(FeatureProperties.Statistics.ID.DeviceID, Option<int>.None);
            /// <summary>
            /// Reg16Info fields use a pair of bits in DataFrameConfiguration. The hidden bit is the
            /// enabled bit shifted left by 8; for example, pressure uses 0x0001 for enabled and
            /// 0x0100 for hidden.
            /// </summary>
            private Task<Option<Data.MeasurementInfo>> Pressure(PressureSensorType pressureSensorType) => Reg16Info(0x0001, 0x0100, () => Task.FromResult(pressureSensorType.InferStatistic()), () => LegacyMeasurement.ReadPressureUnit());
            private Task<Option<Data.MeasurementInfo>> Temperature() => Reg16Info(0x0002, 0x0200, () => Task.FromResult(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.StreamTemp)), () => LegacyMeasurement.ReadTemperatureUnit());
            private Task<Option<Data.MeasurementInfo>> VolumetricFlow() => Reg16Info(0x0004, 0x0400, () => Task.FromResult(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.VolFlow)), () => LegacyMeasurement.ReadVolumetricFlowUnit());
            /// <summary>
            /// Mass flow follows the same pairing: enabled 0x0080, hidden 0x8000.
            /// </summary>
            private Task<Option<Data.MeasurementInfo>> MassFlow() => Reg16Info(0x0080, 0x8000, () => Task.FromResult(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.MassFlow)), () => LegacyMeasurement.ReadMassFlowUnit());
            /// <summary>
            /// Setpoint appears only when the control type reports a controlled statistic, and it
            /// is never hidden. Its unit is read by that statistic's category.
            /// </summary>
            private async Task<Option<Data.MeasurementInfo>> Setpoint(ControlType controlType) =>
                !controlType.HasControl(out var statistic) ? Option<Data.MeasurementInfo>.None :
                    await StandardInfo(true, false, () => Task.FromResult(statistic!), async () => await LegacyMeasurement.ReadUnit.Run(statistic!.Category));
            /// <summary>
            /// Valve drive is included only with control. Bit 0x8000 of AdditionalCommunications
            /// shows it, so when that bit is clear the entry is hidden.
            /// </summary>
            private async Task<Option<Data.MeasurementInfo>> ValveDrive(ControlType controlType)
            {
                var hasControl = controlType.HasControl(out var statistic);
                var reg97 = await Device.Registers.Read.Run(Register.AdditionalCommunications);
                return await StandardInfo(hasControl, !reg97.BitsEnabled(0x8000), () => Task.FromResult(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.ValveDrive)), () => LegacyMeasurement.ReadValveDriveUnit());
            }
            private async Task<Option<Data.MeasurementInfo>> Totalizer(TotalizerType totalizerType)
            {
                var on = totalizerType != TotalizerType.None;
                // The totalizer is hidden if either AdditionalCommunications bit 0x0400 or
                // EnabledFeatures bit 0x2000 is set. The second register is only read when the
                // first does not already hide it.
                var hidden = (await Device.Registers.Read.Run(Register.AdditionalCommunications)).BitsEnabled(0x0400);
                if (!hidden)
                    hidden = (await Device.Registers.Read.Run(Register.EnabledFeatures)).BitsEnabled(0x2000);

                return await StandardInfo(on, hidden, () => Task.FromResult(totalizerType.InferStatistic()), () => LegacyMeasurement.ReadTotalizerUnit(totalizerType));
            }
            private async Task<Option<Data.MeasurementInfo>> TotalizerTimer(TotalizerType totalizerType)
            {
                var on = totalizerType != TotalizerType.None;
                var reg97 = await Device.Registers.Read.Run(Register.AdditionalCommunications);
                // The timer unit is a fixed value, so no unit read is made for it.
                return await StandardInfo(on, !reg97.BitsEnabled(0x4000), () => Task.FromResult(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.TotalizingTime)), () => Task.FromResult<UnitOfMeasure>(Measurement.LegacyMeasurement.TotalizerTimerUnit));
            }
            private async Task<Option<Data.MeasurementInfo>> TotalizerAverage(TotalizerType totalizerType)
            {
                bool hidden;
                // Here a set bit 0x0400 shows the average. Any failure to read the register counts
                // as hidden, so devices lacking the register still produce a frame description.
                try { hidden = !(await Device.Registers.Read.Run(Register.AdditionalFormatConfiguration)).BitsEnabled(0x0400); }
                catch { hidden = true; }
                return await StandardInfo(totalizerType != TotalizerType.None, hidden, () => Task.FromResult(totalizerType.InferAverageStatistic()), () => LegacyMeasurement.ReadTotalizerAverageUnit(totalizerType));
            }
            private async Task<Option<Data.MeasurementInfo>> TotalizerPeak(TotalizerType totalizerType)
            {
                var on = totalizerType != TotalizerType.None;
                var reg97 = await Device.Registers.Read.Run(Register.AdditionalCommunications);
                // Peak is shown only when AdditionalCommunications bit 0x0800 is set.
                return await StandardInfo(on, !reg97.BitsEnabled(0x0800), () => Task.FromResult(totalizerType.InferPeakStatistic()), () => LegacyMeasurement.ReadTotalizerPeakUnit(totalizerType));
            }
            /// <summary>
            /// Gas carries no unit, so no unit function is passed and the unit stays None. Its bits
            /// are enabled 0x0040 and hidden 0x4000.
            /// </summary>
            private Task<Option<Data.MeasurementInfo>> Gas() => Reg16Info(0x0040, 0x4000, () => Task.FromResult(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.GasOrFluid)));

            /// <summary>
            /// DataFrameConfiguration is read once per call and then tested for both bits.
            /// </summary>
            private async Task<Option<Data.MeasurementInfo>> Reg16Info(int enabledBits, int hiddenBits, Func<Task<Statistic>> statistic, Func<Task<UnitOfMeasure>>? unit = null)
            {
                var reg16 = await Device.Registers.Read.Run(Register.DataFrameConfiguration);
                return await StandardInfo(reg16.BitsEnabled(enabledBits), reg16.BitsEnabled(hiddenBits), statistic, unit);
            }

            /// <summary>
            /// The statistic and unit functions are only invoked when the field is enabled and not
            /// hidden, so absent fields cause no unit reads on the device.
            /// </summary>
            private static async Task<Option<Data.MeasurementInfo>> StandardInfo(bool enabled, bool hidden, Func<Task<Statistic>> statistic, Func<Task<UnitOfMeasure>>? unit = null)
            {
                if (!enabled || hidden)
                    return Option<Data.MeasurementInfo>.None;

                // A null unit function yields a None unit rather than a lookup.
                return new Data.MeasurementInfo(await statistic(), unit is null ? Option<UnitOfMeasure>.None : await unit());
            }
        }
        #endregion
    }
}
