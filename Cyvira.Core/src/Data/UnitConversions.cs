/*
 * Converts numeric values between units of one category by routing them through a per-category
 * base unit. Each table lists Conversion entries keyed by unit ID, and each entry carries one
 * function into and one out of that table's base. Convert(double, ...) picks a single table from
 * the source unit's category and mass-unit type, finds both units' entries in it, and applies the
 * source's ToBase followed by the target's FromBase. The Reading and Measurement overloads unwrap
 * their value and unit, call that core method, and rebuild the result around the target unit.
 */
using Cyvira.Core.Util;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Cyvira.Core.Data {
    public static class UnitConversions {
        #region Fields

        /// <summary>
        /// Pairs a unit ID with functions into and out of its table's base unit; ToBase and
        /// FromBase have to be inverses, or a value sent through the base and back would not return
        /// to where it started.
        /// </summary>
        private class Conversion {
            /// <summary>
            /// Multiplies on the way to the base and divides on the way back, so scale is the
            /// number of base units in one of this unit; with scale 0.2, 5 becomes base 1 and
            /// converts back to 5.
            /// </summary>
            public static Conversion SimpleScale(int id, double scale) {
                return new Conversion(
                    id,
                    x => x * scale,
                    x => x / scale
                );
            }
            /// <summary>
            /// Scale 1 leaves values unchanged both ways; in the scaled tables this marks the base
            /// unit, such as ID 0 in the OPM tables and ID 10 for pressure.
            /// </summary>
            public static Conversion Identity(int id) {
                return SimpleScale(id, 1);
            }

            public int ID { get; }
            public Func<double, double> ToBase { get; }
            public Func<double, double> FromBase { get; }

            public Conversion(int id, Func<double, double> toBase, Func<double, double> fromBase) {
                ID = id;
                ToBase = toBase;
                FromBase = fromBase;
            }
        }

        /// <summary>
        /// OPMTotalMassFlow factors with base at ID 0 and IDs 0 to 27 with none skipped; IDs 13 and
        /// 14 share a factor, so converting between them returns the value unchanged.
        /// </summary>
        private static readonly ImmutableList<Conversion> OPMTotalMassFlowTable = new List<Conversion>() { 
            Conversion.Identity(0),
            Conversion.SimpleScale(1, 0.2),
            Conversion.SimpleScale(2, 0.205197),
            Conversion.SimpleScale(3, 10),
            Conversion.SimpleScale(4, 1.7718451953125),
            Conversion.SimpleScale(5, 3.8879346),
            Conversion.SimpleScale(6, 0.0647989),
            Conversion.SimpleScale(7, 0.0647999),
            Conversion.SimpleScale(8, 50802.34544),
            Conversion.SimpleScale(9, 45359.237),
            Conversion.SimpleScale(10, 1000),
            Conversion.SimpleScale(11, 0.001),
            Conversion.SimpleScale(12, 28.3495),
            Conversion.SimpleScale(13, 31.1034768),
            Conversion.SimpleScale(14, 31.1034768),
            Conversion.SimpleScale(15, 1.5551738),
            Conversion.SimpleScale(16, 453.592),
            Conversion.SimpleScale(17, 373.2417216),
            Conversion.SimpleScale(18, 373.2417216),
            Conversion.SimpleScale(19, 254011.7272),
            Conversion.SimpleScale(20, 226796.185),
            Conversion.SimpleScale(21, 100000),
            Conversion.SimpleScale(22, 1.2959782),
            Conversion.SimpleScale(23, 14593.903),
            Conversion.SimpleScale(24, 6350.29318),
            Conversion.SimpleScale(25, 1016046.9088),
            Conversion.SimpleScale(26, 1000000.0),
            Conversion.SimpleScale(27, 907184.74)
        }.ToImmutableList();

        /// <summary>
        /// OPMTotalVolumetricFlow factors with base at ID 0; ID 12 also has factor 1.0, so 3 in ID
        /// 16 becomes 3000 base and 3000 in ID 12.
        /// </summary>
        private static readonly ImmutableList<Conversion> OPMTotalVolumetricFlowTable = new List<Conversion>() { 
            Conversion.Identity(0),
            Conversion.SimpleScale(1, 1233481.8375),
            Conversion.SimpleScale(2, 102790.1546),
            Conversion.SimpleScale(3, 115.6),
            Conversion.SimpleScale(4, 163.7),
            Conversion.SimpleScale(5, 158.9873),
            Conversion.SimpleScale(6, 36.369),
            Conversion.SimpleScale(7, 35.239),
            Conversion.SimpleScale(8, 0.01),
            Conversion.SimpleScale(9, 1309.27),
            Conversion.SimpleScale(10, 3624.5564),
            Conversion.SimpleScale(11, 0.001),
            Conversion.SimpleScale(12, 1.0),
            Conversion.SimpleScale(13, 28.3168),
            Conversion.SimpleScale(14, 0.016387064),
            Conversion.SimpleScale(15, 1000000000000.0),
            Conversion.SimpleScale(16, 1000.0),
            Conversion.SimpleScale(17, 4168181825440.58),
            Conversion.SimpleScale(18, 0.000001),
            Conversion.SimpleScale(19, 764.5549),
            Conversion.SimpleScale(20, 0.2366),
            Conversion.SimpleScale(21, 0.1),
            Conversion.SimpleScale(22, 10.0),
            Conversion.SimpleScale(23, 0.00355163),
            Conversion.SimpleScale(24, 0.00369669),
            Conversion.SimpleScale(25, 4.54609),
            Conversion.SimpleScale(26, 4.40488),
            Conversion.SimpleScale(27, 3.785),
            Conversion.SimpleScale(28, 0.14207),
            Conversion.SimpleScale(29, 0.1183),
            Conversion.SimpleScale(30, 100.0),
            Conversion.SimpleScale(31, 238.48),
            Conversion.SimpleScale(32, 286.404),
            Conversion.SimpleScale(33, 0.000001),
            Conversion.SimpleScale(34, 0.001),
            Conversion.SimpleScale(35, 0.00005919),
            Conversion.SimpleScale(36, 0.00006161),
            Conversion.SimpleScale(37, 0.02841),
            Conversion.SimpleScale(38, 0.02957),
            Conversion.SimpleScale(39, 9.092),
            Conversion.SimpleScale(40, 8.81),
            Conversion.SimpleScale(41, 0.5683),
            Conversion.SimpleScale(42, 0.5506),
            Conversion.SimpleScale(43, 0.4732),
            Conversion.SimpleScale(44, 1.1365225),
            Conversion.SimpleScale(45, 1.101),
            Conversion.SimpleScale(46, 0.94635295),
            Conversion.SimpleScale(47, 0.00118388),
            Conversion.SimpleScale(48, 0.00123223),
            Conversion.SimpleScale(49, 1189.3056),
            Conversion.SimpleScale(50, 1132.672),
            Conversion.SimpleScale(51, 0.015),
            Conversion.SimpleScale(52, 0.01479),
            Conversion.SimpleScale(53, 0.005),
            Conversion.SimpleScale(54, 0.004929),
            Conversion.SimpleScale(55, 2832.0)
        }.ToImmutableList();

        /// <summary>
        /// OPMTrueMassFlow factors with base at ID 0; 2 in ID 2 (factor 60) gives 120 base, which
        /// is 120 / 0.001 = 120000 in ID 13.
        /// </summary>
        private static readonly ImmutableList<Conversion> OPMTrueMassFlowTable = new List<Conversion>() { 
            Conversion.Identity(0),
            Conversion.SimpleScale(1, 0.0416666666667),
            Conversion.SimpleScale(2, 60.0),
            Conversion.SimpleScale(3, 0.0013689535),
            Conversion.SimpleScale(4, 0.001344086021),
            Conversion.SimpleScale(5, 3600.0),
            Conversion.SimpleScale(6, 41.6666667),
            Conversion.SimpleScale(7, 1000.0),
            Conversion.SimpleScale(8, 60000.0),
            Conversion.SimpleScale(9, 1.3689535),
            Conversion.SimpleScale(10, 1.344086021),
            Conversion.SimpleScale(11, 3600000.0),
            Conversion.SimpleScale(12, 0.0000416666667),
            Conversion.SimpleScale(13, 0.001),
            Conversion.SimpleScale(14, 0.06),
            Conversion.SimpleScale(15, 0.0000013689535),
            Conversion.SimpleScale(16, 0.0000013440860225),
            Conversion.SimpleScale(17, 3.6),
            Conversion.SimpleScale(18, 1.18123013),
            Conversion.SimpleScale(19, 28.3495231),
            Conversion.SimpleScale(20, 1700.97139),
            Conversion.SimpleScale(21, 0.038809179),
            Conversion.SimpleScale(22, 0.03810419774),
            Conversion.SimpleScale(23, 102058.283),
            Conversion.SimpleScale(24, 18.8996821),
            Conversion.SimpleScale(25, 453.59237),
            Conversion.SimpleScale(26, 27215.5422),
            Conversion.SimpleScale(27, 0.620946864),
            Conversion.SimpleScale(28, 0.609667164516),
            Conversion.SimpleScale(29, 1632932.53),
            Conversion.SimpleScale(30, 41666.6667),
            Conversion.SimpleScale(31, 1000000),
            Conversion.SimpleScale(32, 60000000),
            Conversion.SimpleScale(33, 1368.9535),
            Conversion.SimpleScale(34, 1344.0860225),
            Conversion.SimpleScale(35, 3600000000.0),
            Conversion.SimpleScale(36, 42335.2879),
            Conversion.SimpleScale(37, 1016046.91),
            Conversion.SimpleScale(38, 60962814.5),
            Conversion.SimpleScale(39, 1390.92098),
            Conversion.SimpleScale(40, 1365.6544483),
            Conversion.SimpleScale(41, 3657768870.0),
            Conversion.SimpleScale(42, 37799.3642),
            Conversion.SimpleScale(43, 907184.74),
            Conversion.SimpleScale(44, 54431084.4),
            Conversion.SimpleScale(45, 1241.89373),
            Conversion.SimpleScale(46, 1219.334329),
            Conversion.SimpleScale(47, 3265865060.0)
        }.ToImmutableList();

        /// <summary>
        /// OPMVolumetricFlow factors with base at ID 0; ID 19 has no entry, so converting to or
        /// from it fails at lookup, and IDs 1 to 3 carry the same factors as 4 to 6.
        /// </summary>
        private static readonly ImmutableList<Conversion> OPMVolumetricFlowTable = new List<Conversion>() { 
            Conversion.Identity(0),
            Conversion.SimpleScale(1, 6.624470622),
            Conversion.SimpleScale(2, 158.987294928),
            Conversion.SimpleScale(3, 9539.23769568),
            Conversion.SimpleScale(4, 6.624470622),
            Conversion.SimpleScale(5, 158.987294928),
            Conversion.SimpleScale(6, 9539.23769568),
            Conversion.SimpleScale(7, 0.001),
            Conversion.SimpleScale(8, 0.06),
            Conversion.SimpleScale(9, 3.6),
            Conversion.SimpleScale(10, 1699.01079552),
            Conversion.SimpleScale(11, 101940.6477312),
            Conversion.SimpleScale(12, 0.98322384),
            Conversion.SimpleScale(13, 58.9934304),
            Conversion.SimpleScale(14, 41.666666667),
            Conversion.SimpleScale(15, 1000.0),
            Conversion.SimpleScale(16, 60000.0),
            Conversion.SimpleScale(17, 1.388888888),
            Conversion.SimpleScale(18, 3600000.0),
            Conversion.SimpleScale(20, 764.5549),
            Conversion.SimpleScale(21, 45873.2915),
            Conversion.SimpleScale(22, 2752397.4887),
            Conversion.SimpleScale(23, 0.1577),
            Conversion.SimpleScale(24, 3.7854),
            Conversion.SimpleScale(25, 227.1247),
            Conversion.SimpleScale(26, 0.0416666666),
            Conversion.SimpleScale(27, 60.0),
            Conversion.SimpleScale(28, 3600.0),
            Conversion.SimpleScale(29, 3.6),
            Conversion.SimpleScale(30, 1703.43531),
            Conversion.SimpleScale(31, 3406.8706056)
        }.ToImmutableList();

        /// <summary>
        /// Pressure factors with ID 10 as base and no IDs below 2; 1 in ID 7 becomes 14.50377378
        /// base, then 14.50377378 / 14.695948778 ≈ 0.98692 in ID 22.
        /// </summary>
        private static readonly ImmutableList<Conversion> PressureTable = new List<Conversion>() { 
            Conversion.SimpleScale(2, 0.000145038),
            Conversion.SimpleScale(3, 0.014503774),
            Conversion.SimpleScale(4, 0.145037738),
            Conversion.SimpleScale(5, 145.037737797),
            Conversion.SimpleScale(6, 0.014503774),
            Conversion.SimpleScale(7, 14.50377378),
            Conversion.SimpleScale(8, 0.014223343),
            Conversion.SimpleScale(9, 14.2233433),
            Conversion.Identity(10),
            Conversion.SimpleScale(11, 0.006944444),
            Conversion.SimpleScale(12, 0.000019337),
            Conversion.SimpleScale(13, 0.019336777),
            Conversion.SimpleScale(14, 0.019336777),
            Conversion.SimpleScale(15, 0.491154078),
            Conversion.SimpleScale(16, 0.001422334),
            Conversion.SimpleScale(17, 0.001420913),
            Conversion.SimpleScale(18, 0.014223343),
            Conversion.SimpleScale(19, 0.01420913),
            Conversion.SimpleScale(20, 0.036127291),
            Conversion.SimpleScale(21, 0.036091191),
            Conversion.SimpleScale(22, 14.695948778)
        }.ToImmutableList();

        /// <summary>
        /// VolumetricFlow factors for units not marked true mass, base at ID 7; 2 in ID 9 gives
        /// 7.570823566 base and, divided by 0.06, about 126.18 in ID 3. ID 20 has no entry.
        /// </summary>
        private static readonly ImmutableList<Conversion> VolumetricFlowTable = new List<Conversion>() { 
            Conversion.SimpleScale(2, 0.000001),
            Conversion.SimpleScale(3, 0.06),
            Conversion.SimpleScale(4, 0.001),
            Conversion.SimpleScale(5, 0.000016667),
            Conversion.SimpleScale(6, 59.999999988),
            Conversion.Identity(7),
            Conversion.SimpleScale(8, 0.016666667),
            Conversion.SimpleScale(9, 3.785411783),
            Conversion.SimpleScale(10, 0.063090196),
            Conversion.SimpleScale(11, 0.06),
            Conversion.SimpleScale(12, 0.001),
            Conversion.SimpleScale(13, 0.000016667),
            Conversion.SimpleScale(14, 1000.0),
            Conversion.SimpleScale(15, 16.666666667),
            Conversion.SimpleScale(16, 0.694444444),
            Conversion.SimpleScale(17, 0.016387064),
            Conversion.SimpleScale(18, 28.316846609),
            Conversion.SimpleScale(19, 0.471947443),
            Conversion.SimpleScale(21, 0.0196644768118056)
        }.ToImmutableList();

        /// <summary>
        /// MassFlow factors for units not marked true mass, in two bands, 2 to 21 and 32 to 46,
        /// with identity entries at 7 and 37; both bands share one base, so ID 7 and ID 37 convert
        /// one-to-one.
        /// </summary>
        private static readonly ImmutableList<Conversion> MassFlowTable = new List<Conversion>() { 
            Conversion.SimpleScale(2, 0.000001),
            Conversion.SimpleScale(3, 0.06),
            Conversion.SimpleScale(4, 0.001),
            Conversion.SimpleScale(5, 0.000016667),
            Conversion.SimpleScale(6, 59.999999988),
            Conversion.Identity(7),
            Conversion.SimpleScale(8, 0.016666667),
            Conversion.SimpleScale(11, 0.06),
            Conversion.SimpleScale(12, 0.001),
            Conversion.SimpleScale(13, 0.000016667),
            Conversion.SimpleScale(14, 1000.0),
            Conversion.SimpleScale(15, 16.666666667),
            Conversion.SimpleScale(16, 0.694444444),
            Conversion.SimpleScale(17, 0.016387064),
            Conversion.SimpleScale(18, 28.316846609),
            Conversion.SimpleScale(19, 0.471947443),
            Conversion.SimpleScale(20, 28316.846633286),
            Conversion.SimpleScale(21, 0.0196644768118056),
            Conversion.SimpleScale(32, 0.000001),
            Conversion.SimpleScale(33, 0.06),
            Conversion.SimpleScale(34, 0.001),
            Conversion.SimpleScale(35, 0.000016667),
            Conversion.SimpleScale(36, 59.999999988),
            Conversion.Identity(37),
            Conversion.SimpleScale(38, 0.016666667),
            Conversion.SimpleScale(41, 0.06),
            Conversion.SimpleScale(42, 0.001),
            Conversion.SimpleScale(43, 0.000016667),
            Conversion.SimpleScale(44, 1000.0),
            Conversion.SimpleScale(45, 16.666666667),
            Conversion.SimpleScale(46, 0.694444444)
        }.ToImmutableList();

        /// <summary>
        /// Used by TrueMassFlow and by VolumetricFlow and MassFlow units marked true mass; IDs 64
        /// to 74 with 67 as base, so 1 in ID 69 is 1000 base and 1000 / 28.349523126 ≈ 35.27 in ID
        /// 72.
        /// </summary>
        private static readonly ImmutableList<Conversion> TrueMassFlowTable = new List<Conversion>() { 
            Conversion.SimpleScale(64, 0.06),
            Conversion.SimpleScale(65, 0.001),
            Conversion.SimpleScale(66, 59.999999988),
            Conversion.Identity(67),
            Conversion.SimpleScale(68, 0.016666667),
            Conversion.SimpleScale(69, 1000.0),
            Conversion.SimpleScale(70, 16.666666667),
            Conversion.SimpleScale(71, 1700.971387576),
            Conversion.SimpleScale(72, 28.349523126),
            Conversion.SimpleScale(73, 453.592369969),
            Conversion.SimpleScale(74, 7.559872834)
        }.ToImmutableList();

        /// <summary>
        /// Volume factors for units not marked true mass, IDs 2 to 9 with ID 4 as base; 1 in ID 7
        /// is 1000 base, or 1000 / 0.000001 = 1000000000 in ID 2.
        /// </summary>
        private static readonly ImmutableList<Conversion> VolumeTable = new List<Conversion>() { 
            Conversion.SimpleScale(2, 0.000001),
            Conversion.SimpleScale(3, 0.001),
            Conversion.Identity(4),
            Conversion.SimpleScale(5, 3.785411783),
            Conversion.SimpleScale(6, 0.001),
            Conversion.SimpleScale(7, 1000.0),
            Conversion.SimpleScale(8, 0.016387064),
            Conversion.SimpleScale(9, 28.316846609)
        }.ToImmutableList();

        /// <summary>
        /// Mass factors for units not marked true mass, in bands 2 to 10 and 32 to 37 with identity
        /// entries at 4 and 34; IDs 5 and 35 have no entry, so Convert fails for them.
        /// </summary>
        private static readonly ImmutableList<Conversion> MassTable = new List<Conversion>() { 
            Conversion.SimpleScale(2, 0.000001),
            Conversion.SimpleScale(3, 0.001),
            Conversion.Identity(4),
            Conversion.SimpleScale(6, 0.001),
            Conversion.SimpleScale(7, 1000.0),
            Conversion.SimpleScale(8, 0.016387064),
            Conversion.SimpleScale(9, 28.316846609),
            Conversion.SimpleScale(10, 28316.846633286),
            Conversion.SimpleScale(32, 0.000001),
            Conversion.SimpleScale(33, 0.001),
            Conversion.Identity(34),
            Conversion.SimpleScale(36, 0.001),
            Conversion.SimpleScale(37, 1000.0)
        }.ToImmutableList();

        /// <summary>
        /// Used by TrueMass and by Volume and Mass units marked true mass; IDs 64 to 68 with 65 as
        /// base, so 2 in ID 68 becomes 907.184739938 base.
        /// </summary>
        private static readonly ImmutableList<Conversion> TrueMassTable = new List<Conversion>() { 
            Conversion.SimpleScale(64, 0.001),
            Conversion.Identity(65),
            Conversion.SimpleScale(66, 1000.0),
            Conversion.SimpleScale(67, 28.349523126),
            Conversion.SimpleScale(68, 453.592369969)
        }.ToImmutableList();

        /// <summary>
        /// Temperature scales have offsets, so the entries other than the base (ID 2) give explicit
        /// function pairs instead of a scale: 212 in ID 3 becomes (212 - 32) * 5 / 9 = 100 base,
        /// and ID 4 then returns 100 + 273.15 = 373.15.
        /// </summary>
        private static readonly ImmutableList<Conversion> TemperatureTable = new List<Conversion>() { 
            Conversion.Identity(2),
            new Conversion(3, x => (x - 32) * 5 / 9, x => (x * 9 / 5) + 32),
            new Conversion(4, x => x - 273.15, x => x + 273.15),
            new Conversion(5, x => (x - 491.67) * 5 / 9, x => (x * 9 / 5) + 491.67),
        }.ToImmutableList();

        #endregion Fields

        #region Public Methods

        /// <summary>
        /// Any two units in one table can be converted through its base, so each table needs one
        /// entry per unit instead of one per pair.
        /// </summary>
        public static double Convert(double value, UnitOfMeasure current, UnitOfMeasure target) {
            // A category mismatch is rejected first because the table is chosen from the current
            // unit alone, and the target's ID has to be in that same table.
            if (current.Category != target.Category) throw new Exception($"Cannot convert units for two different categories ({current.Category}) and ({target.Category}).");
            // Equal units return before any table lookup, so a unit with no table entry still
            // converts to itself.
            if (current == target) return value;
            
            ImmutableList<Conversion> currentTable;

            // Only the current unit's mass-unit type is read, and a unit without one counts as not
            // true mass; the target is looked up in whichever table this selects.
            var isTrueMass = current.MassUnitType.HasValue(out var massUnitType) && massUnitType == MassUnitType.True;
            switch (current.Category) {
                case Category.Pressure:
                    currentTable = PressureTable;
                    break;
                case Category.VolumetricFlow:
                    // True-mass units in both flow categories use TrueMassFlowTable, whose IDs 64
                    // to 74 lie above every ID in the other flow tables.
                    currentTable = isTrueMass ? TrueMassFlowTable : VolumetricFlowTable;
                    break;
                case Category.MassFlow:
                    currentTable = isTrueMass ? TrueMassFlowTable : MassFlowTable ;
                    break;
                case Category.TrueMassFlow:
                    currentTable = TrueMassFlowTable;
                    break;
                case Category.Volume:
                    // Volume and Mass units marked true mass both use TrueMassTable, the table the
                    // TrueMass category also uses.
                    currentTable = isTrueMass ? TrueMassTable : VolumeTable;
                    break;
                case Category.Mass:
                    currentTable = isTrueMass ? TrueMassTable : MassTable;
                    break;
                case Category.TrueMass:
                    currentTable = TrueMassTable;
                    break;
                case Category.Temperature:
                    currentTable = TemperatureTable;
                    break;
                case Category.OPMTrueMassFlow:
                    currentTable = OPMTrueMassFlowTable;
                    break;
                case Category.OPMVolumetricFlow:
                    currentTable = OPMVolumetricFlowTable;
                    break;
                case Category.OPMTotalMassFlow:
                    currentTable = OPMTotalMassFlowTable;
                    break;
                case Category.OPMTotalVolumetricFlow:
                    currentTable = OPMTotalVolumetricFlowTable;
                    break;
                // A category with no table listed above throws here instead of passing the value
                // through unchanged.
                default: throw new Exception($"No conversion table found for units in category ({current.Category}).");
            }

            // Looks up the current unit's entry by ID in the selected table; the RequireValue
            // message names the unit that has no entry.
            var conversion = currentTable
                .TryFind(x => x.ID == current.ID)
                .RequireValue($"No conversion found in table for current unit ({current.Name}).");
            // The target is looked up in the same table, since a base value only has meaning
            // within the table that produced it.
            var conversionTarget = currentTable
                .TryFind(x => x.ID == target.ID)
                .RequireValue($"No conversion found in table for target unit ({target.Name}).");

            // The source's ToBase runs first and the target's FromBase second; in the other order,
            // 1 in pressure ID 7 sent to ID 22 would come out as about 1.01325 instead of about
            // 0.98692.
            return conversionTarget.FromBase(conversion.ToBase(value));
        }

        /// <summary>
        /// Needs both the reading's value and its unit; the statistic is kept while the unit
        /// becomes target.
        /// </summary>
        public static Reading Convert(Reading reading, UnitOfMeasure target) {
            // The reading's own unit is the current unit, so it has to share target's category and
            // appear in the same table.
            var value = Convert(reading.Value.RequireValue("Reading value was missing."), reading.Info.Unit.RequireValue("Cannot convert units of a unit-less reading."), target);
            return new Reading(new MeasurementInfo(reading.Info.Statistic, target), value);
        }

        /// <summary>
        /// Extension form for measurements: only a measurement that ToReading turns into a Reading
        /// can be converted, and the result is rebuilt as a double-typed measurement.
        /// </summary>
        public static Measurement Convert(this Measurement measurement, UnitOfMeasure target) {
            var reading = Convert(measurement.ToReading().RequireValue("Only numeric measurements can be converted."), target);
            var value = reading.Value.RequireValue("Converted value was missing.");
            // Stores the converted number both as the optional value and as its ToStringFull text,
            // with the statistic and target unit taken from the converted reading.
            return new Measurement(reading.Info, typeof(double), Option.Some(value), value.ToStringFull());
        }

        #endregion Public Methods
    }
}
