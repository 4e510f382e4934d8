/*
 * Exposes a CODA device's readings as queries built once in the constructor, each reading
 * registers through the shared Device and turning raw floats and integer unit codes into
 * statistics and units from FeatureProperties. ReadAll is the hub: it reads a block of floats,
 * takes units from ReadAllUnits (refreshed only when Device.UnitsNeedUpdate is set or no result
 * exists yet) and appends entries gated on firmware version and controller type. Read filters and
 * unit-converts a fresh ReadAll frame. ReadAll indexes the ReadAllUnits list by position, so the
 * two lists' first seven entries must stay in the same order. The static helpers map categories to
 * register addresses, and the setter methods write registers that ReadDensity and ReadAll read
 * back.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.Core.Devices;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using static System.Convert;

namespace Cyvira.Core.Commands.CODA
{
    public class Measurement : IMeasurement
    {
        /// <summary>
        /// Shared by every query and method here; all register reads, writes and the manufacture
        /// info go through it.
        /// </summary>
        private readonly CODADevice Device;

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The query lambdas read sibling properties such as ReadAllUnits and ReadAll only when
        /// they run, so the order of assignments below does not matter as long as nothing runs a
        /// query during construction.
        /// </summary>
        public Measurement(CODADevice device)
        {
            Device = device;

            // Full scale of the statistic's flow kind; any other statistic gets the mass flow full
            // scale.
            ReadScale = new KeyedQuery<MeasurementInfo, Reading>(async info => info.Statistic.ID switch
            {
                991 => await Device.Flow.ReadVolumetricFullScale.Run(),
                997 => await Device.Flow.ReadStdVolumetricFullScale.Run(),
                _ => await Device.Flow.ReadMassFullScale.Run(),
            });

            // The lambda is async, so the exception is stored in the returned task and surfaces
            // when the query is awaited, not when it is built.
            ReadBarometerPressure = new KeyedQuery<UnitOfMeasure, Reading>(async unit => throw new NotSupportedException("CODA devices do not measure barometric pressure."));

            ReadDensity = new Query<float>(async () =>
            {
                return await Device.ReadFloat(1112);

            });

            // Builds the list of statistics this device can report, mirroring the entries ReadAll
            // produces under the same version and controller checks.
            ReadAvailable = new Query<ImmutableList<Statistic>>(async () =>
            {
                var info = await Device.ManufactureInfo.Read.ResultOrRun();

                var version = info.Version;

                var isController = info.IsController;

                // FirstOrDefault adds the type's default value rather than throwing when an ID is
                // absent from the table. Both 992 and 993 are listed, though ReadAll emits only
                // one of them depending on the totalizer unit's category.
                var result = new List<Statistic>
                {
                    FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == 990),
                    FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == 991),
                    FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == 3),
                    FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == 994),
                    FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == 992),
                    FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == 993),
                    FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == 995),
                    FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == 10)
                };

                // The && binds tighter than ||, so this is (major 4 and at least 4.6.0) or (major
                // 2 and at least 2.26.0). For example, 4.5.9 and any 3.x fail; 2.26.0 and 4.6.0
                // pass.
                if (version.Major == 4 && version.AtLeast(4, 6, 0) || version.Major == 2 && version.AtLeast(2, 26, 0))
                {
                    result.AddRange(new Statistic[]
                    {
                        FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == 997),
                        FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == 20),
                        FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == 703)

                    });
                }

                if (isController)
                {
                    // Only controllers on 2.21.21 or later within major 2, or 4.1.5 or later
                    // within major 4, report statistic 13.
                    if ((version.Major == 2 && version.AtLeast(2, 21, 21)) || (version.Major == 4 && version.AtLeast(4, 1, 5)))
                    {
                        result.Add(FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == 13));
                    }
                }
                return result.ToImmutableList();

            });

            ReadAll = new Query<ImmutableList<Data.Measurement>>(async () =>
            {
                var info = await Device.ManufactureInfo.Read.ResultOrRun();

                var version = info.Version;

                var isController = info.IsController;

                // Fourteen floats are read from consecutive addresses starting at 1203; only
                // indexes 0 to 6 are used below, and they map to statistics in reverse order of
                // the frame (floats[0] becomes the last entry, statistic 10).
                var floats = await Device.ReadFloats(1203, 14);

                var units = ImmutableList<UnitOfMeasure>.Empty;

                // A fresh unit read happens when no cached result exists or when the device flags
                // a unit change; clearing the flag afterwards lets later frames reuse the cached
                // list until the flag is set again.
                if (!ReadAllUnits.Result.HasValue(out var result) || Device.UnitsNeedUpdate)
                {
                    units = await ReadAllUnits.Run();

                    Device.UnitsNeedUpdate = false;
                }
                else
                {
                    units = await ReadAllUnits.ResultOrRun();
                }

                // When slot 6 holds exactly 99.0, the density comes from a separate ReadDensity
                // run instead of the float block.
                var density = floats[6] == 99.0f ? await Device.Measurement.ReadDensity.Run() : floats[6];

                // Index 4 of the units list is the totalizer unit, so its category decides whether
                // the totalizer entry is labelled 993 or 992.
                var isVolumetric = units[4].Category == Category.OPMTotalVolumetricFlow;

                // Entry i uses units[i] from ReadAllUnits, so inserting or reordering an entry
                // here or in the units table shifts every later unit.
                var frame = new List<Data.Measurement>
                {
                    new Data.Measurement(new MeasurementInfo(FeatureProperties.Statistics.Find(990), Option.Some(units[0])),
                    typeof(float), floats[3].AsOption(), floats[3].AsTruncatedString()),
                    new Data.Measurement(new MeasurementInfo(FeatureProperties.Statistics.Find(991), Option.Some(units[1])),
                    typeof(float), floats[4].AsOption(), floats[4].AsTruncatedString()),
                    new Data.Measurement(new MeasurementInfo(FeatureProperties.Statistics.Find(3), Option.Some(units[2])),
                    typeof(float), floats[5].AsOption(), floats[5].ToString("N2")),
                    new Data.Measurement(new MeasurementInfo(FeatureProperties.Statistics.Find(994), Option.Some(units[3])),
                    typeof(float), density.AsOption(), density.AsTruncatedString()),
                    new Data.Measurement(new MeasurementInfo(FeatureProperties.Statistics.Find(isVolumetric ? 993 : 992), units[4]),
                    typeof(float), floats[2].AsOption(), floats[2].AsTruncatedString()),
                    new Data.Measurement(new MeasurementInfo(FeatureProperties.Statistics.Find(995), Option.Some(units[5])),
                    typeof(float), floats[1].AsOption(), floats[1].AsTruncatedString()),
                    new Data.Measurement(new MeasurementInfo(FeatureProperties.Statistics.Find(10), Option.Some(units[6])),
                    typeof(float), floats[0].AsOption(), floats[0].ToString("N1"))
                };

                // Same version gate as ReadAvailable and ReadAllUnits; these three extra entries
                // cost four additional register reads.
                if (version.Major == 4 && version.AtLeast(4, 6, 0) || version.Major == 2 && version.AtLeast(2, 26, 0))
                {
                    var stdVolFlow = await Device.ReadFloat(1229);

                    var stdVolFlowUnit = await Device.ReadInteger(1144);

                    var stdVolFlowTemp = await Device.ReadFloat(1139);
                    // Address 1141 is the one SetSelectedGas writes, so entry 703 reports the
                    // selected index as an integer measurement.
                    var tempIndex = await Device.ReadInteger(1141);

                    // These entries use the integer-code MeasurementInfo constructors and take the
                    // unit code straight from the device instead of from the ReadAllUnits list.
                    frame.Add(new Data.Measurement(new MeasurementInfo(997, stdVolFlowUnit), typeof(float), stdVolFlow.AsOption(), stdVolFlow.AsTruncatedString()));

                    frame.Add(new Data.Measurement(new MeasurementInfo(20, 2), typeof(float), stdVolFlowTemp.AsOption(), stdVolFlowTemp.AsTruncatedString()));
                    frame.Add(new Data.Measurement(new MeasurementInfo(703, default(Option<int>)), typeof(int), new Option<int>(tempIndex), tempIndex.ToString()));
                }

                if (isController)
                {
                    if ((version.Major == 2 && version.AtLeast(2, 21, 21)) || (version.Major == 4 && version.AtLeast(4, 1, 5)))
                    {
                        var drive = await Device.Control.ReadValveDrive.Run();
                        // A negative drive reading omits statistic 13 from the frame entirely, so
                        // Read then returns an empty-valued measurement for it.
                        if (drive >= 0.0)
                        {
                            frame.Add(new Data.Measurement(new MeasurementInfo(13, 63), typeof(float), drive.AsOption(), drive.AsTruncatedString()));
                        }
                    }
                }

                return frame.ToImmutableList();
            });

            // Unlike ReadAll, this reads the unit codes directly, needs no manufacture info, adds
            // no version-gated entries and leaves Device.UnitsNeedUpdate untouched; each step is
            // logged with the device ID.
            ReadAllInitial = new Query<ImmutableList<Data.Measurement>>(async () =>
            {
                Logger.Info("Reading initial device measurements on CODA Device {deviceID}", Device.DeviceID);

                var floats = await Device.ReadFloats(1203, 14);

                Logger.Info("CODA Device {deviceID} returned as device measurements: {raw}", Device.DeviceID, string.Join(",", floats));
                Logger.Info("Reading initial device units on CODA Device {deviceID}", Device.DeviceID);

                var units = await Device.Read(1133, 6);

                Logger.Info("CODA Device {deviceID} returned as device units: {raw}", Device.DeviceID, string.Join(",", units));
                Logger.Info("Reading initial device density on CODA Device {deviceID}", Device.DeviceID);

                // Uses ResultOrRun, so an earlier density result is reused here, while ReadAll
                // always runs a fresh density read.
                float density = floats[6] == 99.0f ? await Device.Measurement.ReadDensity.ResultOrRun() : floats[6];

                Logger.Info("CODA Device {deviceID} returned as initial density: {raw}", Device.DeviceID, floats[6].ToString());
                Logger.Info("Determining totalizer type on CODA Device {deviceID}", Device.DeviceID);

                // Convert.ToBoolean treats any nonzero code as true, so a nonzero unit code at
                // index 4 selects the volumetric totalizer.
                var isVolumetric = ToBoolean(units[4]);

                Logger.Info("CODA Device {deviceID} returned as IsVolumetricTotalizer: {raw}", Device.DeviceID, units[4].ToString());

                // The totalizer unit code at index 5 is looked up in whichever total-flow category
                // the flag selected.
                var total = isVolumetric
                    ? FeatureProperties.Units.Find(Category.OPMTotalVolumetricFlow, units[5])
                    : FeatureProperties.Units.Find(Category.OPMTotalMassFlow, units[5]);

                Logger.Info("CODA Device {deviceID} returned as totalizer units: {raw}", Device.DeviceID, units[5]);
                Logger.Info("Concatenating measurements into immutable list for CODA Device {deviceID}", Device.DeviceID);

                var frame = new Data.Measurement[]
                {
                    new Data.Measurement(new MeasurementInfo(FeatureProperties.Statistics.Find(990),
                    Option.Some(FeatureProperties.Units.Find(Category.OPMTrueMassFlow, units[1]))),
                    typeof(float), floats[3].AsOption(), floats[3].AsTruncatedString()),
                    new Data.Measurement(new MeasurementInfo(FeatureProperties.Statistics.Find(991),
                    Option.Some(FeatureProperties.Units.Find(Category.OPMVolumetricFlow, units[2]))),
                    typeof(float), floats[4].AsOption(), floats[4].AsTruncatedString()),
                    new Data.Measurement(new MeasurementInfo(FeatureProperties.Statistics.Find(3),
                    Option.Some(FeatureProperties.Units.Find(Category.Temperature, 2))),
                    typeof(float), floats[5].AsOption(), floats[5].ToString("N2")),
                    new Data.Measurement(new MeasurementInfo(FeatureProperties.Statistics.Find(994),
                    Option.Some(FeatureProperties.Units.Find(Category.OPMDensity, 0))),
                    typeof(float), density.AsOption(), density.AsTruncatedString()),
                    new Data.Measurement(new MeasurementInfo(FeatureProperties.Statistics.Find(isVolumetric ? 993 : 992), total),
                    typeof(float), floats[2].AsOption(), floats[2].AsTruncatedString()),
                    new Data.Measurement(new MeasurementInfo(FeatureProperties.Statistics.Find(995),
                    Option.Some(FeatureProperties.Units.Find(Category.OPMTrueMassFlow, units[1]))),
                    typeof(float), floats[1].AsOption(), floats[1].AsTruncatedString()),
                    new Data.Measurement(new MeasurementInfo(FeatureProperties.Statistics.Find(10),
                    Option.Some(FeatureProperties.Units.Find(Category.TimeInterval, 4))),
                    typeof(float), floats[0].AsOption(), floats[0].ToString("N1"))

                };

                return frame.ToImmutableList();
            });

            // Returns one measurement per requested info, in request order, since Task.WhenAll
            // keeps the order of its tasks.
            Read = new InputQuery<ImmutableList<MeasurementInfo>, ImmutableList<Data.Measurement>>(async infos =>
            {
                // Validation happens before any device traffic, so one non-numeric statistic
                // rejects the whole request.
                if (infos.Any(x => !FeatureProperties.Statistics.IsNumeric(x.Statistic)))
                {
                    throw new InvalidOperationException("Non-numeric measurements are not supported.");
                }

                // Run rather than ResultOrRun, so every Read triggers a full fresh frame,
                // including any units or density reads ReadAll makes.
                var dataFrame = await ReadAll.Run();

                return (await Task.WhenAll(from info in infos
                                           let cached = dataFrame.TryFind(x => x.Info.Statistic == info.Statistic)
                                           select
                                           ((Func<Task<Data.Measurement>>)(async () =>
                                           {
                                               // A statistic absent from the frame, such as 13
                                               // after a negative drive reading, yields a reading
                                               // with no value rather than an error.
                                               if (!cached.HasValue(out var value))
                                               {
                                                   return await Task.Run(() => new Reading(info, Option<double>.None).ToMeasurement());
                                               }
                                               // A request without a unit gets the device's own
                                               // unit unchanged.
                                               if (!info.Unit.HasValue(out var unit))
                                               {
                                                   return value;
                                               }
                                               // The cached entry must carry a unit, or
                                               // RequireValue throws with the statistic name;
                                               // conversion happens only when the units differ.
                                               return value.Info.Unit.RequireValue($"Measurement ({info.Statistic.Name}) was missing unit.") == unit ? value : value.Convert(unit);
                                           }
                                           ))()
                                           )).ToImmutableList();
            });


            // Builds the unit list that ReadAll indexes by position; its first seven entries line
            // up with ReadAll's first seven measurements.
            ReadAllUnits = new Query<ImmutableList<UnitOfMeasure>>(async () =>
            {
                var info = await Device.ManufactureInfo.Read.ResultOrRun();

                var version = info.Version;

                var isController = info.IsController;

                // Six integer unit codes from consecutive addresses starting at 1133; index 1 is
                // the mass flow unit, 2 the volumetric unit, 4 the totalizer type and 5 the
                // totalizer unit.
                var units = await Device.Read(1133, 6);

                // Here any positive code at index 4 selects the volumetric totalizer category.
                var total = units[4] > 0 ? FeatureProperties.Units.Find(Category.OPMTotalVolumetricFlow, units[5]) : FeatureProperties.Units.Find(Category.OPMTotalMassFlow, units[5]);

                // Temperature, density and time units use fixed codes here rather than codes read
                // from the device.
                var unitsTable = new List<UnitOfMeasure> {
                    FeatureProperties.Units.Find(Category.OPMTrueMassFlow, units[1]),
                    FeatureProperties.Units.Find(Category.OPMVolumetricFlow, units[2]),
                    FeatureProperties.Units.Find(Category.Temperature, 2),
                    FeatureProperties.Units.Find(Category.OPMDensity, 0),
                    total,
                    FeatureProperties.Units.Find(Category.OPMTrueMassFlow, units[1]),
                    FeatureProperties.Units.Find(Category.TimeInterval, 4),
                };

                // Adds the unit read from address 1144 at index 7, matching the first
                // version-gated entry in ReadAll.
                if ((version.Major == 4 && version.AtLeast(4, 6, 0) || version.Major == 2 && version.AtLeast(2, 26, 0)))
                {
                    var stpUnits = await Device.ReadInteger(1144);
                    unitsTable.Add(FeatureProperties.Units.Find(Category.OPMStdVolumetricFlow, stpUnits));
                }

                if (isController)
                {
                    if ((version.Major == 2 && version.AtLeast(2, 21, 21)) || (version.Major == 4 && version.AtLeast(4, 1, 5)))
                    {
                        // Valve drive uses the fixed code 63, the same code ReadAll passes for
                        // statistic 13.
                        unitsTable.Add(FeatureProperties.Units.Find(Category.ValveDrive, 63));
                    }

                }

                return unitsTable.ToImmutableList();
            });

            // Picks the unit by the statistic's category: some categories read a code from the
            // device, others use a fixed code.
            ReadDefaultUnit = new KeyedQuery<Statistic, UnitOfMeasure>(async statistic =>
            {
                UnitOfMeasure unit;
                switch (statistic.Category)
                {
                    // Any category not listed below, including both total-flow categories, reads
                    // its code from 1138, the same address UnitRegister gives for totals.
                    default:
                        unit = FeatureProperties.Units
                            .Find(statistic.Category, await Device.ReadInteger(1138));
                        break;

                    case Category.OPMTrueMassFlow:
                        unit = FeatureProperties.Units
                            .Find(statistic.Category, await Device.ReadInteger(1134));
                        break;

                    case Category.OPMVolumetricFlow:
                        unit = FeatureProperties.Units
                            .Find(statistic.Category, await Device.ReadInteger(1135));
                        break;

                    case Category.OPMDensity:
                        unit = FeatureProperties.Units
                            .Find(Category.OPMDensity, 2);
                        break;

                    case Category.Temperature:
                        unit = FeatureProperties.Units
                            .Find(Category.Temperature, 2);
                        break;

                    case Category.OPMStdVolumetricFlow:
                        unit = FeatureProperties.Units
                            .Find(statistic.Category, await Device.ReadInteger(1144));
                        break;

                    case Category.ValveDrive:
                        unit = FeatureProperties.Units
                            .Find(Category.ValveDrive, 63);
                        break;

                    case Category.TimeInterval:
                        unit = FeatureProperties.Units
                            .Find(Category.TimeInterval, 4);
                        break;
                }

                return unit;
            });
        }
        public Query<ImmutableList<Statistic>> ReadAvailable { get; }
        public Query<ImmutableList<Data.Measurement>> ReadAll { get; }
        public Query<ImmutableList<Data.Measurement>> ReadAllInitial { get; }
        public KeyedQuery<Statistic, UnitOfMeasure> ReadDefaultUnit { get; }
        public Query<ImmutableList<UnitOfMeasure>> ReadAllUnits { get; }
        public Query<float> ReadDensity { get; }
        public KeyedQuery<MeasurementInfo, Reading> ReadScale { get; }
        public KeyedQuery<UnitOfMeasure, Reading> ReadBarometerPressure { get; }

        /// <summary>
        /// The unit argument is ignored; the result is in the device's mass flow unit.
        /// </summary>
        public async Task<Reading> ReadMassFlowScale(Option<UnitOfMeasure> unit = default) => await Device.Flow.ReadMassFullScale.Run();

        /// <summary>
        /// Not async, so the exception is thrown at the call itself rather than stored in a
        /// returned task.
        /// </summary>
        public Task<UnitOfMeasure> WriteReadDefaultUnit(Category category, UnitOfMeasure value) =>
            throw new NotSupportedException("CODA units are written through Units.SetUnits.");

        /// <summary>
        /// Also throws at the call rather than in a returned task; the token is never observed.
        /// </summary>
        public Task<ImmutableList<ImmutableList<Data.Measurement>>> ReadRange(ImmutableList<MeasurementInfo> infos, TimeSpan range, CancellationToken token) =>
            throw new NotSupportedException("Range reads are not supported on CODA devices.");

        /// <summary>
        /// Refreshes only ReadAll; ReadAllUnits keeps its cached list unless Device.UnitsNeedUpdate
        /// is set.
        /// </summary>
        public async Task Refresh() => await ReadAll.Refresh();
        public InputQuery<ImmutableList<MeasurementInfo>, ImmutableList<Data.Measurement>> Read { get; }
        /// <summary>
        /// Returns 0 for any category not listed; both totalizer categories share 1211.
        /// </summary>
        public static int FloatValueRegister(Category category)
        {
            switch (category)
            {
                default:
                    return 0;
                case Category.OPMTotalMassFlow:
                    return 1211;

                case Category.OPMTotalVolumetricFlow:
                    return 1211;

                case Category.OPMTrueMassFlow:
                    return 1209;

                case Category.OPMVolumetricFlow:
                    return 1207;

                case Category.Temperature:
                    return 1205;

                case Category.OPMDensity:
                    return 1203;

                case Category.TimeInterval:
                    return 1215;
            }
        }
        /// <summary>
        /// Switches on the unit's Category and returns 0 for anything not listed; both totalizer
        /// categories share 1138.
        /// </summary>
        public static int UnitRegister(UnitOfMeasure category)
        {
            switch (category.Category)
            {
                default:
                    return 0;
                case Category.OPMTrueMassFlow:
                    return 1134;

                case Category.OPMTotalVolumetricFlow:
                    return 1138;

                case Category.OPMTotalMassFlow:
                    return 1138;

                case Category.OPMVolumetricFlow:
                    return 1135;
            }
        }
        public async Task SaveSetpointToMemory()
        {
            await Device.SpecialCommand(12, 0);
        }
        /// <summary>
        /// Writes address 1112, which ReadDensity reads; ReadAll uses that value only when slot 6
        /// of its float block holds 99.0.
        /// </summary>
        public async Task SetDensity(float newDensity)
        {
            await Device.WriteFloat(1112, newDensity);
        }
        /// <summary>
        /// Writes address 1139, which ReadAll reads back as the value of entry 20 on gated
        /// firmware.
        /// </summary>
        public async Task SetSTPTemp(float newStpTemp)
        {
            await Device.WriteFloat(1139, newStpTemp);
        }
        /// <summary>
        /// Writes address 1141, which ReadAll reads back as entry 703 on gated firmware.
        /// </summary>
        public async Task SetSelectedGas(int gasId)
        {
            await Device.Write(1141, gasId);
        }
    }
}
