/*
 * Reads live measurements, full-scale flow, default units and the list of available statistics
 * from a BASIS device, and maps the device's numeric unit codes onto shared unit objects. Most
 * queries first get the firmware version through Device.ManufactureInfo and then pick either
 * register reads (newer firmware) or parsed text replies (older firmware). Read and ReadAll both
 * take their values from one data frame fetched through Device.DataFrame. Read then picks and
 * converts each requested statistic. ReadScale looks up its unit through
 * Device.Measurement.ReadDefaultUnit, so it depends on the device's own Measurement instance being
 * built.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.Core.Data;
using Cyvira.Core.Timing;

namespace Cyvira.Core.Commands.BASIS
{
    public class Measurement : IMeasurement, ICommandGroup
    {
        /// <summary>
        /// Device total-mass unit code (0 to 9) to unit. Each entry is resolved once, when the
        /// instance is built, by looking up a unit ID in the Mass category.
        /// </summary>
        Dictionary<int, UnitOfMeasure> Basis2TotalMassMap = new Dictionary<int, UnitOfMeasure>()
        {
            {0,  FeatureProperties.Units.Find(Category.Mass, 3)},       // gram,          g
            {1,  FeatureProperties.Units.Find(Category.Mass, 33)},      // milligram,     mg
            {2,  FeatureProperties.Units.Find(Category.Mass, 4)},       // kilogram,      kg
            {3,  FeatureProperties.Units.Find(Category.Mass, 34)},      // microgram,     ug
            {4,  FeatureProperties.Units.Find(Category.Mass, 6)},       // ounce,         oz
            {5,  FeatureProperties.Units.Find(Category.Mass, 36)},      // troy ounce,    ozt
            {6,  FeatureProperties.Units.Find(Category.Mass, 7)},       // pound,         lb
            {7,  FeatureProperties.Units.Find(Category.Mass, 37)},      // grain,         gr
            {8,  FeatureProperties.Units.Find(Category.Mass, 8)},       // pennyweight,   dwt
            {9,  FeatureProperties.Units.Find(Category.Mass, 9)}        // ton,           t
        };

        /// <summary>
        /// Device mass-flow unit code (0 to 19) to unit. Each entry is resolved once per instance
        /// from the MassFlow category, in the same way as the mass map.
        /// </summary>
        Dictionary<int, UnitOfMeasure> Basis2MassFlowMap = new Dictionary<int, UnitOfMeasure>()
        {
            {0,  FeatureProperties.Units.Find(Category.MassFlow, 12)},  // sccm,         sccm
            {1,  FeatureProperties.Units.Find(Category.MassFlow, 42)},  // sncc/m,       sncm
            {2,  FeatureProperties.Units.Find(Category.MassFlow, 7)},   // slpm,         slpm
            {3,  FeatureProperties.Units.Find(Category.MassFlow, 37)},  // snlpm,        snlpm
            {4,  FeatureProperties.Units.Find(Category.MassFlow, 3)},   // gmpm,         g/m
            {5,  FeatureProperties.Units.Find(Category.MassFlow, 33)},  // mg/m,         mg/m
            {6,  FeatureProperties.Units.Find(Category.MassFlow, 4)},   // kg/m,         kg/m
            {7,  FeatureProperties.Units.Find(Category.MassFlow, 34)},  // ug/m,         ug/m
            {8,  FeatureProperties.Units.Find(Category.MassFlow, 8)},   // gram/hour,    g/h
            {9,  FeatureProperties.Units.Find(Category.MassFlow, 38)},  // mg/h,         mg/h
            {10, FeatureProperties.Units.Find(Category.MassFlow, 11)},  // kg/h,         kg/h
            {11, FeatureProperties.Units.Find(Category.MassFlow, 41)},  // ug/h,         ug/h
            {12, FeatureProperties.Units.Find(Category.MassFlow, 15)},  // oz/m,         oz/m
            {13, FeatureProperties.Units.Find(Category.MassFlow, 45)},  // toz/m,        ozt/m
            {14, FeatureProperties.Units.Find(Category.MassFlow, 16)},  // lb/m,         lb/m
            {15, FeatureProperties.Units.Find(Category.MassFlow, 46)},  // gr/m,         gr/m
            {16, FeatureProperties.Units.Find(Category.MassFlow, 17)},  // oz/h,         oz/h
            {17, FeatureProperties.Units.Find(Category.MassFlow, 18)},  // toz/h,        ozt/h
            {18, FeatureProperties.Units.Find(Category.MassFlow, 19)},  // lb/h,         lb/h
            {19, FeatureProperties.Units.Find(Category.MassFlow, 21)}   // gr/h,         gr/h
        };

        private readonly BASISDevice Device;

        public KeyedQuery<Statistic, UnitOfMeasure> ReadDefaultUnit { get; }

        public KeyedQuery<MeasurementInfo, Reading> ReadScale { get; }

        public InputQuery<ImmutableList<MeasurementInfo>, ImmutableList<Data.Measurement>> Read { get; }

        public Query<ImmutableList<Statistic>> ReadAvailable { get; }

        public KeyedQuery<UnitOfMeasure, Reading> ReadBarometerPressure { get; }

        public Task<ImmutableList<ImmutableList<Data.Measurement>>> ReadRange(ImmutableList<MeasurementInfo> infos, TimeSpan range, CancellationToken token)
        {
            throw new NotImplementedException();
        }

        public Task<UnitOfMeasure> WriteReadDefaultUnit(Category category, UnitOfMeasure value)
        {
            throw new NotImplementedException();
        }

        public Query<ImmutableList<Data.Measurement>> ReadAll { get; }

        /// <summary>
        /// Never throws for an unlisted code. For example, code 2 returns the Find(Category.Mass,
        /// 4) entry, while code 12 returns UnitOfMeasure.Unknown(Category.Mass, 12), so the raw
        /// code stays visible to the caller.
        /// </summary>
        private UnitOfMeasure Basis2TotalMassUnit(int id)
        {
            if (!Basis2TotalMassMap.ContainsKey(id))
            {
                return UnitOfMeasure.Unknown(Category.Mass, id);
            }
            return Basis2TotalMassMap[id];
        }

        /// <summary>
        /// Same lookup as the mass version, over codes 0 to 19. Code 25, for example, becomes
        /// UnitOfMeasure.Unknown(Category.MassFlow, 25).
        /// </summary>
        private UnitOfMeasure Basis2MassFlowUnit(int id)
        {
            if (!Basis2MassFlowMap.ContainsKey(id))
            {
                return UnitOfMeasure.Unknown(Category.MassFlow, id);
            }
            return Basis2MassFlowMap[id];
        }

        public Measurement(BASISDevice device)
        {
            Device = device;

            // Keyed by statistic, so each statistic has its own cached default unit. The firmware
            // version decides between register reads and parsing the data frame text.
            ReadDefaultUnit = new KeyedQuery<Statistic, UnitOfMeasure>(async (statistic) =>
            {
                var version = (await Device.ManufactureInfo.Read.ResultOrRun(3)).Version;
                // Only the four categories listed have an arm; any other category makes the switch
                // expression throw at run time. Temperature and valve drive have fixed units on
                // every firmware.
                if (version.AtLeast(2, 4, 0) || statistic.Category is Category.Temperature or Category.ValveDrive)
                {
                    // Mass and flow read a unit code from a device register and pass it through
                    // the maps above. A code that is not in a map comes back as an Unknown unit
                    // rather than an exception.
                    return statistic.Category switch
                    {
                        Category.Mass => Basis2TotalMassUnit(await Device.ReadInteger(33566)),
                        Category.MassFlow => Basis2MassFlowUnit(await Device.ReadInteger(33550)),
                        Category.Temperature => FeatureProperties.Units.Find(Category.Temperature, 2),
                        Category.ValveDrive => FeatureProperties.Units.Find(Category.ValveDrive, 63),
                    };
                }

                // Older firmware exposes only the flow unit, taken from the data frame text, so
                // every other statistic gets the flow unit on this path.
                var response = await Device.TransactDataFrame();

                // Read mass flow unit
                if (!response.Contains("SLPM") && !response.Contains("SCCM"))
                {
                    throw new Exception("Failed to read default flow unit");
                }

                // SLPM is tested first, so a reply containing both tokens gives Find(MassFlow, 7).
                // A reply with only SCCM gives Find(MassFlow, 12).
                return response.Contains("SLPM") ? 
                    FeatureProperties.Units.Find(Category.MassFlow, 7) : 
                    FeatureProperties.Units.Find(Category.MassFlow, 12);
            });

            // Returns every measurement in one freshly read data frame, with no filtering and no
            // unit conversion.
            ReadAll = new Query<ImmutableList<Data.Measurement>>(async () =>
            {
                var dataFrame = await Device.DataFrame.Read.Run(3);
                return dataFrame.Data;
            });

            // Returns one measurement per requested info, in request order, all taken from a
            // single data frame read.
            Read = new InputQuery<ImmutableList<MeasurementInfo>, ImmutableList<Data.Measurement>>(async (infos) => 
            {
                // Checked before any device traffic, so one non-numeric statistic in the list
                // fails the whole call without reading a frame.
                if (infos.Any(x => !FeatureProperties.Statistics.IsNumeric(x.Statistic)))
                {
                    throw new InvalidOperationException($"Non-numeric measurements are not supported.");
                }
                
                // Retrieve data
                var dataFrame = (await Device.DataFrame.Read.Run(3)).Data;
                // Task.WhenAll keeps results in the order of the input tasks, so element i of the
                // result always answers infos[i].
                return (await Task.WhenAll(infos.Select(async (info) =>
                {
                    
                    // A statistic absent from the frame does not fail the call. It yields a
                    // measurement built from a Reading with no value.
                    if (!dataFrame.TryFind(x => x.Info.Statistic == info.Statistic).HasValue(out var m))
                    {
                        return await Task.Run(() =>
                        {
                            return new Reading(info, Option<double>.None).ToMeasurement();
                        });
                    }

                    // With no requested unit, the frame's measurement is returned exactly as the
                    // device reported it.
                    if (!info.Unit.HasValue(out var unit)) // statistic is not associated with an unit
                    {
                        return m;
                    }
                    
                    // Make sure the measurement has a unit
                    var measuredUnit = Option.RequireValue(m.Info.Unit, $"Measurement ({info.Statistic.Name}) was missing unit.");
                
                    // Convert measurement if required
                    if (measuredUnit == unit)
                    {
                        return m;
                    }

                    // Only statistic 13 requested in unit 2, with a raw value present, is scaled
                    // by 100 instead of going through UnitConversions. For example, a raw 0.42
                    // becomes 42, with its text from NumUtil.ToStringFull(42, 0). Any other
                    // mismatch is converted by UnitConversions.Convert.
                    return info.Statistic.ID == 13 && 
                        unit.ID == 2 && 
                        m.Value.HasValueRaw(out var rawValue) ? 
                            new Data.Measurement(info, typeof(double), Option.Some((double)rawValue * 100d), NumUtil.ToStringFull((double)rawValue * 100d, 0)) : 
                            UnitConversions.Convert(m, unit);

                }))).ToImmutableList();
            });

            // Reports the full-scale flow as a Reading for statistic 5 in the device's default
            // flow unit. Firmware 2.8.0 and later reads it from a register; older firmware parses
            // the reply to the "F" command.
            ReadScale = new KeyedQuery<MeasurementInfo, Reading>(async (MeasurementInfo infoI) =>
            {
                var version = (await Device.ManufactureInfo.Read.ResultOrRun(3)).Version;
                var mfs = FeatureProperties.Statistics.Find(5);
                if (version.AtLeast(2, 8, 0))
                {
                    var fs = await Device.ReadInteger32Unsigned(33548);
                    // The register holds ten-thousandths, so 123456 gives 12.3456.
                    var fsValue = fs / 10000d;
                    // The unit attached is whatever ReadDefaultUnit gives for statistic 5, so the
                    // scale value and the live flow readings share one unit.
                    return new Reading(new MeasurementInfo(mfs.ID, (await Device.Measurement.ReadDefaultUnit.ResultOrRun(mfs, 3)).ID), (double)fsValue);   
                }

                var read = await Device.Transact("F");
                // The default unit is fetched before the reply is checked, so its device traffic
                // happens even when the reply later turns out to be unusable.
                var info = new MeasurementInfo(mfs, await Device.Measurement.ReadDefaultUnit.ResultOrRun(mfs, 3));
        
                // Parse Data
                if (!read.Contains("SCALE:")) 
                {
                    throw new Exception("Failed to read full scale flow value");
                }
        
                // Takes the text between the first and second colon and keeps only digits and
                // dots. For example, "SCALE: 100.0 SLPM" yields "100.0". A minus sign or exponent
                // would be stripped.
                var data = read.Split(':')[1];
                string data2 = new string(data.Trim().Where(x => char.IsDigit(x) || x == '.').ToArray());

                // ParseFrom reads the filtered text against the statistic and unit in info. A
                // result with no value is treated as a parse failure.
                if (!MeasurementUtil.ParseFrom(info, data2).ToReading().HasValue(out var result))
                {
                    throw new Exception("Failed to parse full scale flow value");
                }
                return result;
            });

            // Four statistics are always offered; the valve drive and totalizer statistics are
            // added only on firmware 2.8.0 and later.
            ReadAvailable = new Query<ImmutableList<Statistic>>(async () =>
            {
                var version = (await Device.ManufactureInfo.Read.ResultOrRun(3)).Version;
                var stats = new List<Statistic>()
                {
                    FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == FeatureProperties.Statistics.ID.MassFlow), // Mass Flow
                    FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == FeatureProperties.Statistics.ID.StreamTemp), // Temperature
                    FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == FeatureProperties.Statistics.ID.MassFlowSetpoint), // Mass Flow Setpoint
                    FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == FeatureProperties.Statistics.ID.GasOrFluid), // Gas/Fluid
                };
                if (version.AtLeast(2, 8, 0))
                {
                    stats.Add(FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == FeatureProperties.Statistics.ID.ValveDrive)); // Valve Drive
                    stats.Add(FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == FeatureProperties.Statistics.ID.TotalMass)); // Total Mass
                    stats.Add(FeatureProperties.Statistics.Table.FirstOrDefault(x => x.ID == FeatureProperties.Statistics.ID.BatchMassRemain)); // Batch Mass Remaining
                }
                return stats.ToImmutableList();
            });

            // Answered without any device traffic: statistic 15 in the requested unit's ID with
            // value 0.
            ReadBarometerPressure = new KeyedQuery<UnitOfMeasure, Reading>(async (x) => await Task.FromResult(new Reading(15, x.ID, 0)));
        }

        /// <summary>
        /// Only ReadAll is refreshed here; the other queries of this group are not touched.
        /// </summary>
        public async Task Refresh()
        {
            await ReadAll.Refresh();
        }

        /// <summary>
        /// Keys ReadScale by statistic 5 with a default unit. ReadScale itself chooses the unit
        /// from ReadDefaultUnit.
        /// </summary>
        public Task<Reading> ReadMassFlowScale(Option<UnitOfMeasure> unit = default)
        {
            return ReadScale.Run(new MeasurementInfo(5, default));
        }
    }
}
