/*
 * Wraps a device's register, measurement and command channels into three command groups: reference
 * temperature and pressure (standard and normal forms), auto-tare settings, and totalizer
 * settings. Each group builds Query objects in its constructor that read and decode registers when
 * run. Each group also has a Refresh that reruns its queries in sequence, and every Write method
 * is paired with a WriteRead that writes and then reruns the matching query. Bit fields in shared
 * registers are written through Registers.Integrate with a mask. The reference group picks its
 * register layout from the firmware version in ManufactureInfo: scaled temperature and pressure
 * registers on newer firmware, or a single packed register 42 combined with three measurement
 * scales on older firmware.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyvira.Core.Commands.GasMixing;
using Cyvira.Core.Data;
using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Sprache;

using static Cyvira.Core.Data.FeatureProperties;
using static Cyvira.Core.Util.ParseUtil;

namespace Cyvira.Core.Commands
{
    public class STP : ISTP, ICommandGroup
    {
        /// <summary>
        /// Every query and write in this group goes through this device's ManufactureInfo,
        /// Registers and Measurement channels.
        /// </summary>
        private readonly Device Device;

        /// <summary>
        /// Fixed-point scale for the separate temperature and pressure registers: raw counts
        /// divided by 100000 give kelvin or PSIA, so 298.15 K is stored as 29815000 and 14.6959
        /// PSIA as 1469590.
        /// </summary>
        private const double TPRegCounts = 100000;

        #region Read Queries

        public Query<Data.STP> ReadSTP { get; }
        public Query<Data.STP> ReadNTP { get; }

        public Query<bool> STPAvailable { get; }
        public Query<bool> NTPAvailable { get; }

        #endregion

        public STP(Device device)
        {
            Device = device;

            #region Read Queries

            // Registers 137 and 138 are used only on the 6V+ branch of ReadRefTP; older firmware
            // uses its own registers for both forms.
            ReadSTP = new Query<Data.STP>(async () => await ReadRefTP(137, 138));

            ReadNTP = new Query<Data.STP>(async () => await ReadRefTP(139, 140));

            STPAvailable = new Query<bool>(() => STPFormAvailable(MassUnitType.Standard));
            // The normal form also requires 6V+ firmware, and the && skips STPFormAvailable, with
            // its device reads, when that check fails.
            NTPAvailable = new Query<bool>(async () =>
            {
                var info = await Device.ManufactureInfo.Read.ResultOrRun();

                return info.Version.Is6VPlus && await STPFormAvailable(MassUnitType.Normal);
            });

            #endregion
        }

        #region Refresh All

        /// <summary>
        /// Each query is awaited before the next starts, so this method issues the device reads one
        /// at a time.
        /// </summary>
        public async Task Refresh()
        {
            await ReadSTP.Refresh();
            await ReadNTP.Refresh();
            await STPAvailable.Refresh();
            await NTPAvailable.Refresh();
        }

        #endregion

        #region Writes

        public async Task WriteSTP(Data.STP value) => await WriteRefTP(value, 137, 138);

        /// <summary>
        /// The read is issued only after the write completes, so the result shows what the device
        /// actually holds. On old firmware that means the packed register 42 as decoded through its
        /// lookup table.
        /// </summary>
        public async Task<Data.STP> WriteReadSTP(Data.STP value)
        {
            await WriteSTP(value);
            return await ReadSTP.Run();
        }

        public async Task WriteNTP(Data.STP value) => await WriteRefTP(value, 139, 140);

        public async Task<Data.STP> WriteReadNTP(Data.STP value)
        {
            await WriteNTP(value);
            return await ReadNTP.Run();
        }

        #endregion

        #region Privates

        /// <summary>
        /// Chooses a source by firmware version: 6V+ uses the caller's register pair, 4.31.0 and
        /// later uses 93 and 94 for either form, and older firmware decodes register 42. On the
        /// first two paths the counts become kelvin, then Celsius, e.g. 29315000 → 293.15 K → 20
        /// °C.
        /// </summary>
        private async Task<Data.STP> ReadRefTP(int tempReg6v, int pressReg6v)
        {
            var version = (await Device.ManufactureInfo.Read.ResultOrRun()).Version;

            if (version.Is6VPlus)
            {
                var temp = await Device.Registers.Read.Run(tempReg6v);
                var press = await Device.Registers.Read.Run(pressReg6v);

                return new Data.STP(KelvinToCelsius(temp.Value / TPRegCounts), press.Value / TPRegCounts);
            }
            else if (version.AtLeast(4, 31, 0))
            {
                var temp = await Device.Registers.Read.Run(93);
                var press = await Device.Registers.Read.Run(94);

                return new Data.STP(KelvinToCelsius(temp.Value / TPRegCounts), press.Value / TPRegCounts);
            }
            else
            {
                // Older firmware keeps a single packed value, which is only decodable together
                // with the absolute pressure, volumetric flow and mass flow scales read next.
                var reg42 = await Device.Registers.Read.Run(42);

                // Each scale goes through RequireValue with a message naming which scale was
                // absent from the device's reply.
                var absPSIScaleValue = (await Device.Measurement.ReadScale.Run(new MeasurementInfo(Statistics.Find(2), Units.Find(Category.Pressure, 10)))).Value.RequireValue("PSI value was missing.");
                var lpmScaleValue = (await Device.Measurement.ReadScale.Run(new MeasurementInfo(Statistics.Find(4), Units.Find(Category.VolumetricFlow, 7)))).Value.RequireValue("LPM value was missing.");
                var slpmNlpmScaleValue = (await Device.Measurement.ReadScale.Run(new MeasurementInfo(Statistics.Find(5), Units.Find(Category.MassFlow, 7)))).Value.RequireValue("SLPM value was missing.");

                return Reg42ToSTP(reg42.Value, absPSIScaleValue, lpmScaleValue, slpmNlpmScaleValue);
            }
        }

        /// <summary>
        /// Mirrors ReadRefTP. Both counts are computed and clamped to int up front and written to
        /// the register pair chosen by firmware version, e.g. 20 °C and 14.6959 PSIA become
        /// 29315000 and 1469590. The oldest path uses neither count and packs the value with
        /// STPToReg42 instead.
        /// </summary>
        private async Task WriteRefTP(Data.STP value, int tempReg6v, int pressReg6v)
        {
            var version = (await Device.ManufactureInfo.Read.ResultOrRun()).Version;

            var tempCounts = NumUtil.ClampInt(CelsiusToKelvin(value.TempC) * TPRegCounts);
            var pressCounts = NumUtil.ClampInt(value.PressPSIA * TPRegCounts);

            if (version.Is6VPlus)
            {
                // Temperature and pressure go out as two separate register writes, temperature
                // first.
                await Device.Registers.Write(new Register(tempReg6v, tempCounts));
                await Device.Registers.Write(new Register(pressReg6v, pressCounts));
            }
            else if (version.AtLeast(4, 31, 0))
            {
                await Device.Registers.Write(new Register(93, tempCounts));
                await Device.Registers.Write(new Register(94, pressCounts));
            }
            else
            {
                // These are the same three scale reads as the read path, so encoding and decoding
                // use matching scales.
                var absPSIScaleValue = (await Device.Measurement.ReadScale.Run(new MeasurementInfo(Statistics.Find(2), Units.Find(Category.Pressure, 10)))).Value.RequireValue("PSI value was missing.");
                var lpmScaleValue = (await Device.Measurement.ReadScale.Run(new MeasurementInfo(Statistics.Find(4), Units.Find(Category.VolumetricFlow, 7)))).Value.RequireValue("LPM value was missing.");
                var slpmNlpmScaleValue = (await Device.Measurement.ReadScale.Run(new MeasurementInfo(Statistics.Find(5), Units.Find(Category.MassFlow, 7)))).Value.RequireValue("SLPM value was missing.");

                await Device.Registers.Write(new Register(42, STPToReg42(value, absPSIScaleValue, lpmScaleValue, slpmNlpmScaleValue)));
            }
        }

        /// <summary>
        /// Used only on the scaled-register paths; the register-42 formulas apply the 273.15 offset
        /// directly.
        /// </summary>
        private static double KelvinToCelsius(double value) => UnitConversions.Convert(value, Units.Find(Category.Temperature, Units.Temperature.ID.Kelvin), Units.Find(Category.Temperature, Units.Temperature.ID.Celsius));
        private static double CelsiusToKelvin(double value) => UnitConversions.Convert(value, Units.Find(Category.Temperature, Units.Temperature.ID.Celsius), Units.Find(Category.Temperature, Units.Temperature.ID.Kelvin));

        /// <summary>
        /// Computes lpm·absPSI·14.6959·(T+273.15)·32768 / (slpm·160·P·298.15). At 25 °C and 14.6959
        /// PSIA the temperature and pressure factors cancel, leaving lpm·absPSI·32768/(slpm·160);
        /// with absPSI 160 and equal flow scales that is 32768. A higher temperature raises the
        /// result and a higher pressure lowers it.
        /// </summary>
        private static int STPToReg42(Data.STP source, double absPSIScale, double lpmScale, double slpmScale)
        {
            var numerator = lpmScale * absPSIScale * 14.6959 * (source.TempC + 273.15) * 32768;
            var denominator = slpmScale * 160 * source.PressPSIA * 298.15;
            return NumUtil.ClampInt(numerator / denominator);
        }

        /// <summary>
        /// Listed values return fixed pairs and take precedence over the formula, and several
        /// distinct values share a pair. Any other value inverts STPToReg42 with pressure assumed
        /// to be 14.6959, recovering only temperature. For example, with absPSI 160 and equal flow
        /// scales, 33000·298.15/32768 − 273.15 ≈ 27.11 °C.
        /// </summary>
        private static Data.STP Reg42ToSTP(int reg42, double absPSIScale, double lpmScale, double slpmScale)
        {
            switch (reg42)
            {
                case 40960: return new Data.STP(25.0000, 14.6959);
                case 34087: return new Data.STP(37.0000, 14.6959);
                case 32768: return new Data.STP(25.0000, 14.6959);
                case 32980: return new Data.STP(23.0000, 14.5034);
                case 32328: return new Data.STP(21.0000, 14.6959);
                case 32218: return new Data.STP(20.0000, 14.6959);
                case 31864: return new Data.STP(20.0000, 14.8591);
                case 31735: return new Data.STP(15.6000, 14.6959);
                case 31730: return new Data.STP(15.5556, 14.6959);
                case 30020: return new Data.STP(0.0000, 14.6959);
                case 30417: return new Data.STP(0.0000, 14.5034);
                case 32340: return new Data.STP(21.1111, 14.6959);
                case 32360: return new Data.STP(21.2944, 14.6959);
                case 33217: return new Data.STP(26.8500, 14.5872);
                case 35029: return new Data.STP(37.0000, 14.3006);
                case 12288: return new Data.STP(25.0000, 14.6959);
                case 6144: return new Data.STP(25.0000, 14.6959);
                case 6064: return new Data.STP(21.1111, 14.6959);
                case 6041: return new Data.STP(20.0000, 14.6959);
                case 5629: return new Data.STP(0.0000, 14.6959);
                case 4096: return new Data.STP(25.0000, 14.6959);
                case 3752: return new Data.STP(0.0000, 14.6959);
                case 3277: return new Data.STP(25.0000, 14.6959);
                case 7920: return new Data.STP(25.0000, 14.6959);
                case 7787: return new Data.STP(20.0000, 14.6959);
                case 3960: return new Data.STP(25.0000, 14.6959);
                case 3628: return new Data.STP(0.0000, 14.6959);
                case 3168: return new Data.STP(25.0000, 14.6959);
                case 4159: return new Data.STP(25.0000, 14.6959);
                case 32674: return new Data.STP(25.0000, 14.6959);
                case 32248: return new Data.STP(21.1111, 14.6959);
                case 32126: return new Data.STP(20.0000, 14.6959);
                case 29934: return new Data.STP(0.0000, 14.6959);
                case 20793: return new Data.STP(25.0000, 14.6959);
                case 5941: return new Data.STP(25.0000, 14.6959);
                case 5861: return new Data.STP(21.0000, 14.6959);
                case 5742: return new Data.STP(15.0000, 14.6959);
                case 5443: return new Data.STP(0.0000, 14.6959);
                case 4456: return new Data.STP(25.0000, 14.6959);
                case 2970: return new Data.STP(25.0000, 14.6959);
                case 3699: return new Data.STP(25.0000, 14.6959);
                case 5826: return new Data.STP(25.0000, 14.6959);
                // everything else
                default: return new Data.STP((reg42 * slpmScale * 160 * 298.15) / (lpmScale * absPSIScale * 32768) - 273.15, 14.6959);
            }
        }

        #region Availablity Queries

        /// <summary>
        /// Returns false if the device has no mass flow measurement at all. On 6V+ firmware below
        /// 8.7.0, register 147 holds a mass flow unit ID, and a True mass type rules out both
        /// forms. Otherwise the mass unit type of statistic 5's default unit must equal the
        /// requested form.
        /// </summary>
        private async Task<bool> STPFormAvailable(MassUnitType massUnitType)
        {
            // Set by HasValue's out parameter and compared only when hasMassType is true, which
            // the && enforces.
            MassUnitType massType;

            var available = await Device.Measurement.ReadAvailable.ResultOrRun();
            var hasMassFlow = available.Any(x => x.Category == Category.MassFlow);
            if (!hasMassFlow)
            {
                return false;
            }

            var version = (await Device.ManufactureInfo.Read.ResultOrRun()).Version;

            if (version.Is6VPlus && !version.AtLeast(8, 7, 0))
            {
                var reg147 = await Device.Registers.Read.Run(147);
                var hasMassType = Units.Find(Category.MassFlow, reg147.Value).MassUnitType.HasValue(out massType);
                if (hasMassType && massType == MassUnitType.True)
                {
                    return false;
                }
            }

            var readMassType = (await Device.Measurement.ReadDefaultUnit.Run(Statistics.Find(5))).MassUnitType.RequireValue("Mass Unit Type was missing.");
            return readMassType == massUnitType;
        }

        #endregion

        #endregion
    }

    public class Tare
    {
        private readonly Device Device;

        #region Read Queries

        public Query<bool> ReadAutoTare { get; }
        public Query<double> ReadAutoTareSeconds { get; }

        #endregion

        public Tare(Device device)
        {
            Device = device;

            #region Read Queries

            // Auto-tare enable is bit 13 (8192, or 0x2000) of register 20, the same mask that
            // WriteAutoTare passes.
            ReadAutoTare = new Query<bool>(async () => (await Device.Registers.Read.Run(20)).BitsEnabled(8192));

            // The delay is the low byte of register 19 in tenths of a second, so 0–255 spans
            // 0–25.5 s; a raw 25 reads as 2.5.
            ReadAutoTareSeconds = new Query<double>(async () => (await Device.Registers.Read.Run(19)).Bits(0xFF) * 0.1);

            #endregion
        }

        #region Refresh All

        public async Task Refresh()
        {
            await ReadAutoTare.Refresh();
            await ReadAutoTareSeconds.Refresh();
        }

        #endregion

        #region Writes

        /// <summary>
        /// Tares flow first and then pressure, awaiting each before the next starts.
        /// </summary>
        public async Task All()
        {
            await Device.Flow.Tare();
            await Device.Pressure.Tare();
        }

        public async Task WriteAutoTare(bool value)
        {
            // Passes mask 0x2000 with that bit set for true and zero for false, matching the bit
            // ReadAutoTare tests.
            await Device.Registers.Integrate(20, 0x2000, value ? 0x2000 : 0);
        }

        public async Task<bool> WriteReadAutoTare(bool value)
        {
            await WriteAutoTare(value);
            return await ReadAutoTare.Run();
        }

        public async Task WriteAutoTareSeconds(double value)
        {
            // The upper limit is the byte field's capacity: 255 tenths is 25.5 s.
            if (value < 0 || value > 25.5) throw new Exception("Auto tare delay must be between 0 and 25.5 seconds.");
            // Converts seconds to tenths, e.g. 2.5 → 25, under mask 255, which matches the byte
            // that ReadAutoTareSeconds decodes.
            await Device.Registers.Integrate(19, 255, NumUtil.ClampInt(value / 0.1));
        }

        public async Task<double> WriteReadAutoTareSeconds(double value)
        {
            await WriteAutoTareSeconds(value);
            return await ReadAutoTareSeconds.Run();
        }

        #endregion
    }

    public class Totalizer
    {
        private readonly Device Device;

        #region Reads

        public Query<TotalizerType> ReadType { get; }

        #endregion

        public Totalizer(Device device)
        {
            Device = device;

            #region Read Queries

            ReadType = new Query<TotalizerType>(async () =>
            {
                // The type occupies bits 8–9 of register 48 (mask 0x300) and is compared
                // unshifted, hence the 0x100 steps.
                var totalizerType = (await Device.Registers.Read.Run(48)).Bits(0x300);

                switch (totalizerType)
                {
                    case 0x000: return TotalizerType.None;
                    case 0x100: return TotalizerType.Volume;
                    case 0x200: return TotalizerType.Mass;
                    // 0x300 also decodes as None, but WriteType never produces it; it writes None
                    // as 0x000.
                    case 0x300: return TotalizerType.None;
                    default: throw new Exception($"Unexpected totalizer type bits ({totalizerType}).");
                }
            });

            #endregion
        }

        #region Refresh all

        public async Task Refresh()
        {
            await ReadType.Refresh();
        }

        #endregion

        #region Writes

        /// <summary>
        /// Encodes with the same unshifted values that ReadType decodes and writes them under mask
        /// 0x300. Any other enum value throws before the device is touched.
        /// </summary>
        public async Task WriteType(TotalizerType value)
        {
            int encoded;

            switch (value)
            {
                case TotalizerType.None: encoded = 0x000; break;
                case TotalizerType.Volume: encoded = 0x100; break;
                case TotalizerType.Mass: encoded = 0x200; break;
                default: throw new Exception($"Unexpected totalizer type ({value}).");
            }

            await Device.Registers.Integrate(48, 0x300, encoded);
        }

        public async Task<TotalizerType> WriteReadType(TotalizerType value)
        {
            await WriteType(value);
            return await ReadType.Run();
        }

        #endregion

        #region Commands

        public async Task Reset()
        {
            // Sends a fixed command string as one transaction and does not inspect the reply.
            await Device.Transact("$$T");
        }

        #endregion
    }
}
