/*
 * Reads and writes a device's measurements, measurement scales, default units and barometric
 * pressure register, using one of two protocols. When the manufacture info reports Is6VPlus, text
 * commands (FPF, DV, FPS) go through Device.Transact and the replies are parsed with Sprache.
 * Otherwise the nested LegacyMeasurement decodes units and scales from numbered registers, and
 * Read takes its values from the device data frame. The constructor builds each query once and
 * exposes it as a property, and the helper methods call back into those queries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using static Cyvira.Core.Data.FeatureProperties;

using static Cyvira.Core.Util.ParseUtil;
using Sprache;

namespace Cyvira.Core.Commands
{
    public class Measurement : IMeasurement, ICommandGroup
    {
        /// <summary>
        /// Supplies every transport this class uses: Transact for text commands, plus Registers,
        /// DataFrame, ManufactureInfo, Control, Pressure and Totalizer.
        /// </summary>
        private readonly Device Device;

        /// <summary>
        /// Register-based fallback used whenever the version is not Is6VPlus; it is built on the
        /// same Device instance.
        /// </summary>
        private readonly LegacyMeasurement Legacy;

        public Measurement(Device device)
        {
            Device = device;
            Legacy = new LegacyMeasurement(device);

            // On 6V+ devices this sends "FPF {id}" without a unit and keeps only the unit from the
            // reply. Legacy devices look the unit up by the statistic's category instead.
            ReadDefaultUnit = new KeyedQuery<Statistic, UnitOfMeasure>(async statistic =>
            {
                UnitOfMeasure result;
                if ((await Device.ManufactureInfo.Read.ResultOrRun()).Version.Is6VPlus)
                {
                    var deviceID = Device.DeviceID;
                    // For statistic 32, when the control type reports a controlled statistic, the
                    // reply's unit number is resolved in that statistic's category, but the FPF
                    // command still carries ID 32. Every other statistic, and 32 on a device
                    // without control, uses its own category.
                    var unitStatistic = statistic.ID == 32 && (await Device.Control.ReadType.ResultOrRun()).HasControl(out var controlledStatistic)
                        ? controlledStatistic : statistic;
                    var parser = ScaleUnitParser(deviceID, unitStatistic.Category);
                    var response = await Device.Transact($"FPF {statistic.ID}");
                    // Item2 is the unit; the scale value in Item1 is discarded here.
                    result = parser.Parse(response).Item2;
                }
                else
                {
                    result = await Legacy.ReadUnit.Run(statistic.Category);
                }
                return result;
            });

            ReadScale = new KeyedQuery<MeasurementInfo, Reading>(async input =>
            {
                if ((await Device.ManufactureInfo.Read.ResultOrRun()).Version.Is6VPlus)
                {
                    var parser = ScaleUnitParser(Device.DeviceID, input.Statistic.Category);
                    // Without a unit the device answers in its current unit; with one, the unit ID
                    // is appended. For example, statistic 5 with unit 7 sends "FPF 5 7".
                    var command = input.Unit.Match(
                        () => $"FPF {input.Statistic.ID}",
                        unit => $"FPF {input.Statistic.ID} {unit.ID}");
                    var tuple = parser.Parse(await Device.Transact(command));
                    // A reply in a unit other than the requested one throws, so a scale is never
                    // returned in an unexpected unit.
                    if (input.Unit.HasValue(out var unit) && !tuple.Item2.ID.Equals(unit.ID))
                    {
                        throw new Exception($"Resulting unit ({tuple.Item2.Name}) did not match requested unit ({unit.Name}).");
                    }
                    return new Reading(new MeasurementInfo(input.Statistic, tuple.Item2), tuple.Item1);
                }
                else
                {
                    // True only when a unit was requested and its ID equals unitID, so an absent
                    // unit never matches.
                    bool UnitIs(int unitID) => input.Unit.HasValue(out var requested) && requested.ID == unitID;

                    Reading result = null;
                    var id = input.Statistic.ID;
                    if (input.Statistic.Category == Category.Pressure)
                    {
                        // On legacy devices, unit IDs 62 and 63 have the fixed scales 64000 and
                        // 100 and need no register read. ConvertByScale uses the same two numbers
                        // when it scales values into these units.
                        if (UnitIs(62))
                        {
                            return new Reading(input, 64000);
                        }
                        else if (UnitIs(63))
                        {
                            return new Reading(input, 100);
                        }
                        else
                        {
                            // Only the primary pressure sensor scale can be read, so the statistic
                            // must be one of the two IDs paired with the reported sensor type: 2
                            // or 34 for Absolute, 6 or 38 for Gauge, 7 or 39 for Differential. Any
                            // other combination leaves result null and throws below.
                            var type = await Device.Pressure.ReadSensorType.ResultOrRun();
                            if (type == PressureSensorType.Absolute && new[] { 2, 34 }.Contains(id))
                            {
                                result = await Legacy.ReadPrimaryPressureSensorScale();
                            }
                            if (type == PressureSensorType.Gauge && new[] { 6, 38 }.Contains(id))
                            {
                                result = await Legacy.ReadPrimaryPressureSensorScale();
                            }
                            if (type == PressureSensorType.Differential && new[] { 7, 39 }.Contains(id))
                            {
                                result = await Legacy.ReadPrimaryPressureSensorScale();
                            }
                            if (result is null)
                            {
                                throw new Exception($"Legacy devices cannot read the scale of a pressure statistic ({input.Statistic.Name}) " +
                                    $"unless it exactly matches the pressure sensor type ({type}).");
                            }
                        }
                    }
                    else if (new[] { 4, 36 }.Contains(id))
                    {
                        if (UnitIs(62))
                        {
                            return new Reading(input, 64000);
                        }
                        else if (UnitIs(63))
                        {
                            return new Reading(input, 100);
                        }
                        else
                        {
                            // Statistics 4 and 36 both use the volumetric flow scale register; 5
                            // and 37 below both use the mass flow one.
                            result = await Legacy.ReadVolumetricFlowScale();
                        }
                    }
                    else if (new[] { 5, 37 }.Contains(id))
                    {
                        if (UnitIs(62))
                        {
                            return new Reading(input, 64000);
                        }
                        else if (UnitIs(63))
                        {
                            return new Reading(input, 100);
                        }
                        else
                        {
                            result = await Legacy.ReadMassFlowScale();
                        }
                    }
                    else
                    {
                        throw new Exception($"Legacy devices do not have a scale for statistic ({input.Statistic.Name}).");
                    }
                    // The register scale comes back in the unit currently decoded from register
                    // 45. A requested unit converts it; otherwise it is returned as read.
                    return input.Unit.Match(
                        () => result,
                        unit => UnitConversions.Convert(result, unit));
                }
            });

            Read = new InputQuery<ImmutableList<MeasurementInfo>, ImmutableList<Data.Measurement>>(async infos =>
            {
                // The whole request is rejected before any device I/O if even one statistic is
                // non-numeric.
                if (infos.Any(x => !Statistics.IsNumeric(x.Statistic)))
                {
                    throw new InvalidOperationException("Non-numeric measurements are not supported.");
                }
                if ((await Device.ManufactureInfo.Read.ResultOrRun()).Version.Is6VPlus)
                {
                    // One DV request carries at most 13 entries; ReadAvailable keeps its probe
                    // batches within this limit.
                    if (infos.Count > 13)
                    {
                        throw new InvalidOperationException("Maximum number of measurements allowed is 13.");
                    }
                    // For example, statistic 2 with unit 10 and statistic 4 without a unit build
                    // "DV 1 2:10 4". The reply is parsed by position, one field per info in the
                    // same order.
                    string command = "DV 1 " + string.Join(" ", infos.Select(x =>
                    {
                        if (x.Unit.HasValue(out var unit))
                        {
                            return $"{x.Statistic.ID}:{unit.ID}";
                        }
                        else
                        {
                            return $"{x.Statistic.ID}";
                        }
                    }));
                    var response = await Device.Transact(command);
                    return ParseMeasurements(response, infos, DataFrameFormat.OriginalBlackBoard);
                }
                else
                {
                    // Legacy devices read a single data frame per call and answer every requested
                    // statistic from it.
                    var dataFrame = await Device.DataFrame.Read.Run();
                    return (await Task.WhenAll(infos.Select(async info =>
                    {
                        // A statistic missing from the frame becomes a measurement with no value
                        // rather than an error, so the output stays aligned index-for-index with
                        // infos.
                        if (!dataFrame.Data.TryFind(x => x.Info.Statistic == info.Statistic).HasValue(out var measurement))
                        {
                            return new Reading(info, default(Option<double>)).ToMeasurement();
                        }
                        if (!info.Unit.HasValue(out var targetUnit))
                        {
                            return measurement;
                        }
                        // Units 62 and 63 on pressure and flow statistics are first tried as a
                        // ratio to full scale. When that does not apply or the scale cannot be
                        // read, the frame value is returned unchanged if its unit already matches,
                        // or converted otherwise. A frame measurement without a unit throws.
                        if ((await ConvertByScale(info, targetUnit, measurement)).HasValue(out var result))
                        {
                            return result;
                        }
                        return measurement.Info.Unit.RequireValue($"Measurement ({info.Statistic.Name}) was missing unit.") ==
                            targetUnit ? measurement : UnitConversions.Convert(measurement, targetUnit);
                    }))).ToImmutableList();
                }
            });

            ReadAvailable = new Query<ImmutableList<Statistic>>(async () =>
            {
                // Read the statistics from the data frame first.
                var statistics = StatsWithNumericValuesOnly((await Device.DataFrame.ReadInfo.ResultOrRun()).Info
                    .Select(_ => _.Statistic)).ToList();

                if (!(await Device.ManufactureInfo.Read.ResultOrRun()).Version.Is6VPlus)
                {
                    // Legacy devices report only what their data frame contains.
                    return statistics.Distinct().ToImmutableList();
                }

                // 6V+ devices probe each numeric, non-optional statistic through Read, in the
                // chunks produced by Split(10), and keep those returned with a raw value. If a
                // chunk request throws, each of its statistics is retried alone, so one
                // unsupported statistic does not hide the rest of its chunk. Errors in single
                // retries are ignored.
                foreach (var x in StatsWithNumericValuesOnly(Statistics.Table).Split(10))
                {
                    var infos = x.Select(_ => new MeasurementInfo(_, default(Option<UnitOfMeasure>))).ToImmutableList();
                    try
                    {
                        statistics.AddRange((await Read.Run(infos)).Where(HasRawValue)
                            .Select(_ => _.Info.Statistic));
                    }
                    catch
                    {
                        foreach (var info in infos)
                        {
                            try
                            {
                                var m = (await Read.Run(new[] { info }.ToImmutableList()))[0];
                                if (HasRawValue(m))
                                {
                                    statistics.Add(m.Info.Statistic);
                                }
                            }
                            catch {}
                        }
                    }
                }

                // 66 and 98 are kept only when 2 is available, 70 and 102 only with 6, and 79 and
                // 111 only with 15.
                if (!statistics.Any(_ => _.ID == 2))
                {
                    statistics.RemoveAll(_ => new[] { 66, 98 }.Contains(_.ID));
                }
                if (!statistics.Any(_ => _.ID == 6))
                {
                    statistics.RemoveAll(_ => new[] { 70, 102 }.Contains(_.ID));
                }
                if (!statistics.Any(_ => _.ID == 15))
                {
                    statistics.RemoveAll(_ => new[] { 79, 111 }.Contains(_.ID));
                }

                // Distinct is needed because the data frame and the probe can both contribute the
                // same statistic.
                return statistics.Distinct().ToImmutableList();
            });

            // Register 112 holds the value times four in pressure unit 2, attached to statistic
            // 15. The read divides by 4.0 and converts to the requested unit; for example, a
            // register value of 400 reads as 100 before conversion.
            ReadBarometerPressure = new KeyedQuery<UnitOfMeasure, Reading>(async unit =>
            {
                var info = new MeasurementInfo(15, 2);
                var reg112 = (await Device.Registers.Read.Run(112));
                return UnitConversions.Convert(new Reading(info, reg112.Value / 4.0), unit);
            });
        }

        /// <summary>
        /// Awaits the legacy unit query and then each query of this class in turn. Read is an
        /// InputQuery and is not refreshed here.
        /// </summary>
        public async Task Refresh()
        {
            await Legacy.Refresh();
            await ReadDefaultUnit.Refresh();
            await ReadScale.Refresh();
            await ReadAvailable.Refresh();
            await ReadBarometerPressure.Refresh();
        }

        public KeyedQuery<Statistic, UnitOfMeasure> ReadDefaultUnit { get; }

        public KeyedQuery<MeasurementInfo, Reading> ReadScale { get; }

        public InputQuery<ImmutableList<MeasurementInfo>, ImmutableList<Data.Measurement>> Read { get; }

        /// <summary>
        /// Returns empty when the target is not unit 62 or 63 on a pressure, volumetric flow or
        /// mass flow statistic, or when reading the scale throws (caught by Option.Try); the caller
        /// then falls back to ordinary conversion. The scale is requested with measurement.Info, so
        /// scale and value share a unit and their ratio has none. Example: value 25 against scale
        /// 100 gives round(64000 × 0.25) = 16000 for unit 62 and 100 × 0.25 = 25 for unit 63.
        /// </summary>
        private async Task<Option<Data.Measurement>> ConvertByScale(MeasurementInfo info, UnitOfMeasure targetUnit, Data.Measurement measurement)
        {
            var isScaledUnitRequest =
                info.Statistic.Category == Category.Pressure && new[] { 62, 63 }.Contains(targetUnit.ID) ||
                info.Statistic.Category == Category.VolumetricFlow && new[] { 62, 63 }.Contains(targetUnit.ID) ||
                info.Statistic.Category == Category.MassFlow && new[] { 62, 63 }.Contains(targetUnit.ID);
            if (!isScaledUnitRequest)
            {
                return default;
            }
            if (!(await Option.Try(async () => await Device.Measurement.ReadScale.ResultOrRun(measurement.Info))).HasValue(out var scale))
            {
                return default;
            }
            var value = measurement.ToReading().RequireValue("Measurement was not numeric.").Value.RequireValue("Value was missing.");
            var scaleValue = scale.Value.RequireValue("Scale was missing.");
            if (targetUnit.ID == 62)
            {
                return new Reading(info.Statistic.ID, 62, (int)Math.Round(64000 * (value / scaleValue))).ToMeasurement();
            }
            if (targetUnit.ID == 63)
            {
                return new Reading(info.Statistic.ID, 63, 100 * (value / scaleValue)).ToMeasurement();
            }
            return default;
        }

        /// <summary>
        /// Calls Read repeatedly with the same infos and returns one list per sample, in order.
        /// Elapsed time and cancellation are checked only before each sample, so the last sample
        /// can finish after range has passed. A zero range throws, while a negative range passes
        /// the check and returns an empty list.
        /// </summary>
        public async Task<ImmutableList<ImmutableList<Data.Measurement>>> ReadRange(ImmutableList<MeasurementInfo> infos, TimeSpan range, CancellationToken token)
        {
            if (range == TimeSpan.Zero)
            {
                throw new InvalidOperationException("Range must be positive.");
            }
            var results = new List<ImmutableList<Data.Measurement>>();
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < range)
            {
                token.ThrowIfCancellationRequested();
                results.Add(await Read.Run(infos));
            }
            return results.ToImmutableList();
        }

        public Query<ImmutableList<Statistic>> ReadAvailable { get; }

        public KeyedQuery<UnitOfMeasure, Reading> ReadBarometerPressure { get; }

        public async Task WriteDefaultUnit(Category category, UnitOfMeasure value)
        {
            // Legacy devices throw before anything is sent.
            if (!(await Device.ManufactureInfo.Read.ResultOrRun()).Version.Is6VPlus)
            {
                throw new Exception("Only 6v+ devices can change default units.");
            }
            // For example, MassFlow with unit 7 sends "FPS 1 0 0 5 7".
            await Device.Transact($"FPS 1 0 0 {StatGroup(category)} {value.ID}");
        }

        public async Task<UnitOfMeasure> WriteReadDefaultUnit(Category category, UnitOfMeasure value)
        {
            await WriteDefaultUnit(category, value);
            // StatGroup and PrimaryStat map each category to the same number, so the read-back
            // targets the statistic whose group was just written.
            return await ReadDefaultUnit.Run(PrimaryStat(category));
        }

        private static int StatGroup(Category category)
        {
            // Any category outside these seven throws. PrimaryStat must keep the same mapping for
            // WriteReadDefaultUnit to read back what it wrote.
            switch (category)
            {
                case Category.Pressure: return 2;
                case Category.Temperature: return 3;
                case Category.VolumetricFlow: return 4;
                case Category.MassFlow: return 5;
                case Category.Volume: return 8;
                case Category.Mass: return 9;
                case Category.ValveDrive: return 13;
                default: throw new Exception($"Unexpected category ({category}) for FPS statistic group.");
            }
        }

        private static Statistic PrimaryStat(Category category)
        {
            switch (category)
            {
                case Category.Pressure: return Statistics.Find(2);
                case Category.Temperature: return Statistics.Find(3);
                case Category.VolumetricFlow: return Statistics.Find(4);
                case Category.MassFlow: return Statistics.Find(5);
                case Category.Volume: return Statistics.Find(8);
                case Category.Mass: return Statistics.Find(9);
                case Category.ValveDrive: return Statistics.Find(13);
                default: throw new Exception($"Unexpected category ({category}) for FPS primary statistic.");
            }
        }

        // Get the scale and units.
        public async Task<Reading> ReadSetpointScale()
        {
            // The setpoint scale is the scale of the statistic reported by the control type; a
            // device without a controlled statistic throws.
            if (!(await Device.Control.ReadType.ResultOrRun()).HasControl(out var statistic))
            {
                throw new Exception("Meters don't have a setpoint scale.");
            }
            return await ReadScaleRun(statistic);
        }

        public Task<Reading> ReadAbsolutePressureScale()
        {
            return ReadScaleRun(Statistics.Find(2));
        }

        public Task<Reading> ReadAbsolutePSIScale()
        {
            // The fixed-unit variants ask ReadScale for a specific unit; the others return the
            // scale in the device's current unit.
            return ReadScaleRun(Statistics.Find(2), Units.Find(Category.Pressure, 10));
        }

        public Task<Reading> ReadVolumetricFlowScale()
        {
            return ReadScaleRun(Statistics.Find(4));
        }

        public Task<Reading> ReadLPMScale()
        {
            return ReadScaleRun(Statistics.Find(4), Units.Find(Category.VolumetricFlow, 7));
        }

        public Task<Reading> ReadMassFlowScale(Option<UnitOfMeasure> unit = default)
        {
            // The default empty unit means the device's current unit, as in the variants without a
            // unit argument.
            return ReadScaleRun(Statistics.Find(5), unit);
        }

        public Task<Reading> ReadSLPMScale()
        {
            return ReadScaleRun(Statistics.Find(5), Units.Find(Category.MassFlow, 7));
        }

        private Task<Reading> ReadScaleRun(Statistic statistic, Option<UnitOfMeasure> unit = default)
        {
            // Every scale helper goes through ReadScale with a MeasurementInfo built from the
            // statistic and the optional unit.
            return ReadScale.Run(new MeasurementInfo(statistic, unit));
        }

        public async Task WriteBarometerPressure(Reading value)
        {
            // Converts to pressure unit 2, which ReadBarometerPressure treats as the register's
            // unit, and fails if the conversion yields no value.
            var pascals = UnitConversions.Convert(value, Units.Find(Category.Pressure, 2)).Value.RequireValue("Pascal value was missing.");
            // Stored times four and limited with NumUtil.ClampInt; for example, 100 is written as
            // 400, which ReadBarometerPressure reads back as 100.
            await Device.Registers.Write(new Register(112, NumUtil.ClampInt(pascals * 4)));
        }

        public async Task<Reading> WriteReadBarometerPressure(Reading value)
        {
            await WriteBarometerPressure(value);
            // Reads back in the unit of the written value, so that value must carry a unit.
            return await ReadBarometerPressure.Run(value.Info.Unit.RequireValue("Reading must have unit."));
        }

        public static ImmutableList<Data.Measurement> ParseMeasurements(string input, ImmutableList<MeasurementInfo> infos, DataFrameFormat format)
        {
            // One token is produced per info, in order; each token is then paired with its info
            // and passed to MeasurementUtil.ParseFrom.
            var tokens = ParseTokens(input, infos.Select(x => x.Statistic).ToImmutableList(), format);
            if (tokens.Count != infos.Count)
            {
                throw new Exception($"Expected exactly {infos.Count} measurements, but found {tokens.Count}.");
            }
            return tokens.Zip(infos, (token, info) => MeasurementUtil.ParseFrom(info, token)).ToImmutableList();
        }

        private static ImmutableList<string> ParseTokens(string input, ImmutableList<Statistic> statistics, DataFrameFormat format)
        {
            var visibles = new List<string>();
            // Fields are consumed left to right. Each parser's Remainder becomes the input for the
            // next statistic, so statistics must be listed in the same order as the fields.
            IInput remaining = new Input(input);
            // Skips any run of Invisible and then reads one VisibleString.
            var iDParser = Invisible.Many().Then(_ => VisibleString);
            // The fixed-width parsers consume one Invisible and then exactly 7 or 6 characters of
            // any kind, so an embedded space stays inside the field; the Trim below removes
            // padding.
            var scaledIntegerParser = Invisible.Then(_ => Parse.Text(Parse.Repeat(Parse.AnyChar, 7)));
            var statIDPaddedIntegerParser = Invisible.Then(_ => Parse.Text(Parse.Repeat(Parse.AnyChar, 6)));
            foreach (var statistic in statistics)
            {
                Parser<string> parser;
                switch (format)
                {
                    case DataFrameFormat.EmulateBlueBoard:
                        // Only statistic 703 uses a fixed-width field, and only in
                        // EmulateBlueBoard (7 characters) and HighResolution (6 characters).
                        // OriginalBlackBoard and BASIS use iDParser for every statistic.
                        parser = statistic.ID == 703 ? scaledIntegerParser : iDParser;
                        break;
                    case DataFrameFormat.OriginalBlackBoard:
                        parser = iDParser;
                        break;
                    case DataFrameFormat.HighResolution:
                        parser = statistic.ID == 703 ? statIDPaddedIntegerParser : iDParser;
                        break;
                    case DataFrameFormat.BASIS:
                        parser = iDParser;
                        break;
                    default: throw new Exception($"Unexpected data frame format ({format}).");
                }
                var result = parser(remaining);
                if (!result.WasSuccessful)
                {
                    // The first field that fails stops the whole parse and reports where the
                    // parser stopped; no partial list is returned.
                    throw new ParseException(result.ToString(), Position.FromInput(result.Remainder));
                }
                visibles.Add(result.Value.Trim());
                remaining = result.Remainder;
            }
            return visibles.ToImmutableList();
        }

        public static Parser<(double scale, UnitOfMeasure)> ScaleUnitParser(string deviceID, Category category)
        {
            // Expects three tokens: the device ID matched without regard to case, a decimal scale,
            // and an integer unit number resolved within the category. Example: for device ID "A",
            // the reply "A 100.0 7" under MassFlow yields (100.0, Units.Find(MassFlow, 7)).
            return
                from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(deviceID))
                from scale in ParseUtil.VisibleToken(ParseUtil.Double)
                from unit in ParseUtil.VisibleToken(ParseUtil.Int).Select(x => Units.Find(category, x))
                select (scale, unit);
        }

        internal static ImmutableList<Statistic> StatsWithNumericValuesOnly(IEnumerable<Statistic> statistics)
        {
            // Removes optional statistics, non-numeric statistics and duplicates; ReadAvailable
            // uses this both for the data frame list and for its probe list.
            return statistics
                .Where(x => !Statistics.IsOptional(x.ID))
                .Where(x => Statistics.IsNumeric(x))
                .Distinct()
                .ToImmutableList();
        }

        internal static bool HasRawValue(Data.Measurement measurement)
        {
            // True whenever the value holds anything, whatever its type; ReadAvailable uses this
            // to separate supported statistics from those returned without a value.
            return measurement.Value.HasValueRaw(out object _);
        }

        /// <summary>
        /// Decodes units and scales for devices that are not 6V+, using registers 45, 48, 88 and
        /// FormatConfiguration for units and registers 32, 40 and 44 for scales.
        /// </summary>
        public class LegacyMeasurement
        {
            private readonly Device Device;

            public KeyedQuery<Category, UnitOfMeasure> ReadUnit { get; }

            public LegacyMeasurement(Device device)
            {
                Device = device;
                ReadUnit = new KeyedQuery<Category, UnitOfMeasure>(async category =>
                {
                    TotalizerType totalizerType;
                    switch (category)
                    {
                        case Category.Pressure:
                            return await ReadPressureUnit();
                        case Category.Temperature:
                            return await ReadTemperatureUnit();
                        case Category.VolumetricFlow:
                            return await ReadVolumetricFlowUnit();
                        case Category.MassFlow:
                            return await ReadMassFlowUnit();
                        // Volume and Mass units come from the totalizer and only when the
                        // totalizer type matches the category; a mismatch, including None, throws.
                        case Category.Volume:
                            totalizerType = await Device.Totalizer.ReadType.Run();
                            if (totalizerType != TotalizerType.Volume)
                            {
                                throw new Exception($"Cannot get volume unit for totalizer type ({totalizerType}).");
                            }
                            return await ReadTotalizerUnit(totalizerType);
                        case Category.Mass:
                            totalizerType = await Device.Totalizer.ReadType.Run();
                            if (totalizerType != TotalizerType.Mass)
                            {
                                throw new Exception($"Cannot get mass unit for totalizer type ({totalizerType}).");
                            }
                            return await ReadTotalizerUnit(totalizerType);
                        case Category.ValveDrive:
                            return await ReadValveDriveUnit();
                        default:
                            throw new Exception($"No units for category ({category}).");
                    }
                });
            }

            public async Task Refresh()
            {
                await ReadUnit.Refresh();
            }

            public async Task<UnitOfMeasure> ReadPressureUnit()
            {
                // If register 88 cannot be read, the flag stays false and the unit is decoded as
                // though bit 2 were clear.
                var hPaInsteadOfTorr = false;
                try
                {
                    var options = await Device.Registers.Read.Run(88);
                    hPaInsteadOfTorr = RegisterUtil.BitsEnabled(options, 2);
                }
                catch
                {
                }
                // Register 45 packs several unit fields: 0x000F for pressure, 0x0030 temperature,
                // 0x0F40 volumetric flow and 0xF080 mass flow.
                var units = await Device.Registers.Read.Run(45);
                return LegacyUnits.Pressure(hPaInsteadOfTorr, RegisterUtil.Bits(units, 0x000F));
            }

            public async Task<UnitOfMeasure> ReadTemperatureUnit()
            {
                return LegacyUnits.Temperature(RegisterUtil.Bits(await Device.Registers.Read.Run(45), 0x0030));
            }

            public async Task<UnitOfMeasure> ReadVolumetricFlowUnit()
            {
                return LegacyUnits.VolumetricFlow(RegisterUtil.Bits(await Device.Registers.Read.Run(45), 0x0F40));
            }

            public async Task<UnitOfMeasure> ReadMassFlowUnit()
            {
                return LegacyUnits.MassFlow(RegisterUtil.Bits(await Device.Registers.Read.Run(45), 0xF080));
            }

            public async Task<UnitOfMeasure> ReadValveDriveUnit()
            {
                bool enabled;
                try
                {
                    // A failed read of FormatConfiguration gives unit 63, the same as a clear bit
                    // 4; a set bit gives unit 2.
                    enabled = RegisterUtil.BitsEnabled(await Device.Registers.Read.Run(Register.FormatConfiguration), 4);
                }
                catch
                {
                    enabled = false;
                }
                return Units.Find(Category.ValveDrive, enabled ? 2 : 63);
            }

            public async Task<UnitOfMeasure> ReadTotalizerUnit(TotalizerType totalizerType)
            {
                // Bits 0x00F0 of register 48 select the totalizer unit. ReadTotalizerAverageUnit
                // reads the same field but decodes it through different tables.
                var bits = RegisterUtil.Bits(await Device.Registers.Read.Run(48), 0x00F0);
                switch (totalizerType)
                {
                    case TotalizerType.None:
                        throw new Exception("Totalizer is not enabled.");
                    case TotalizerType.Volume:
                        return LegacyUnits.TotalizerVolume(bits);
                    case TotalizerType.Mass:
                        return LegacyUnits.TotalizerMass(bits);
                    default:
                        throw new Exception($"Unexpected totalizer type ({totalizerType}).");
                }
            }

            public async Task<UnitOfMeasure> ReadTotalizerAverageUnit(TotalizerType totalizerType)
            {
                var bits = RegisterUtil.Bits(await Device.Registers.Read.Run(48), 0x00F0);
                switch (totalizerType)
                {
                    case TotalizerType.None:
                        throw new Exception("Totalizer is not enabled.");
                    case TotalizerType.Volume:
                        return LegacyUnits.TotalizerAverageVolumetricFlow(bits);
                    case TotalizerType.Mass:
                        return LegacyUnits.TotalizerAverageMassFlow(bits);
                    default:
                        throw new Exception($"Unexpected totalizer type ({totalizerType}).");
                }
            }

            public async Task<UnitOfMeasure> ReadTotalizerPeakUnit(TotalizerType totalizerType)
            {
                // Peak units reuse the flow unit fields of register 45, not register 48.
                switch (totalizerType)
                {
                    case TotalizerType.None:
                        throw new Exception("Totalizer is not enabled.");
                    case TotalizerType.Volume:
                        return await ReadVolumetricFlowUnit();
                    case TotalizerType.Mass:
                        return await ReadMassFlowUnit();
                    default:
                        throw new Exception($"Unexpected totalizer type ({totalizerType}).");
                }
            }

            /// <summary>
            /// A constant unit 2 of the TimeInterval category; no register is read.
            /// </summary>
            public static UnitOfMeasure TotalizerTimerUnit => Units.Find(Category.TimeInterval, 2);

            /// <summary>
            /// Each scale reader fetches its scale register and the current unit, so the scale is
            /// labelled in that unit: register 40 for pressure, 32 for volumetric flow and 44 for
            /// mass flow.
            /// </summary>
            public async Task<Reading> ReadPrimaryPressureSensorScale()
            {
                var register = await Device.Registers.Read.Run(40);
                var statistic = Statistics.Find(2);
                var unit = await ReadPressureUnit();
                return ReadStandardScale(register, statistic, unit);
            }

            public async Task<Reading> ReadVolumetricFlowScale()
            {
                var register = await Device.Registers.Read.Run(32);
                var statistic = Statistics.Find(4);
                var unit = await ReadVolumetricFlowUnit();
                return ReadStandardScale(register, statistic, unit);
            }

            public async Task<Reading> ReadMassFlowScale()
            {
                var register = await Device.Registers.Read.Run(44);
                var statistic = Statistics.Find(5);
                var unit = await ReadMassFlowUnit();
                return ReadStandardScale(register, statistic, unit);
            }

            private static Reading ReadStandardScale(Register register, Statistic statistic, Option<UnitOfMeasure> unit = default)
            {
                // The mantissa comes from bits 0xFFF0 and the exponent from bits 0x0007, capped at
                // 4. Example: mantissa 2048 with exponent 2 gives 2048 / (2.048 × 100) = 10; an
                // exponent field of 7 is treated as 4, making the divisor 20480.
                var mantissa = RegisterUtil.Bits(register, 0xFFF0);
                var exponent = Math.Min(RegisterUtil.Bits(register, 0x0007), 4);
                return new Reading(new MeasurementInfo(statistic, unit), mantissa / (2.048 * Math.Pow(10, exponent)));
            }
        }
    }
}
