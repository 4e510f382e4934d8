/*
 * Reads and writes a device's gas-mixing settings over its text command channel. Each property
 * wraps one command. An optional value to write is either appended to the command or sent first,
 * and the device's reply, which starts with the device ID, is then parsed into the returned value.
 * Setpoint depends on ControlType, whose statistic and default unit form its DV request. The start
 * and stop settings encode "none" as mode 1 and a limit as mode 2 plus a value. Both flag
 * properties share one MXREA bit field, and the PID gains are stored in registers 21 to 23.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Sprache;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using static System.FormattableString;

namespace Cyvira.Core.Commands.GasMixing
{
    using static ParseUtil;

    public class MixControl
    {
        /// <summary>
        /// Every command goes through this device, and its DeviceID is matched case-insensitively
        /// as the first token of each reply.
        /// </summary>
        readonly Cyvira.Core.Devices.Device Device;
        public Query<ImmutableList<Statistic>> PossibleControlTypes { get; }
        public OptionInputQuery<Statistic, Statistic> ControlType { get; }
        public OptionInputQuery<double, Reading> Setpoint { get; }
        public OptionInputQuery<MixFlowStartPressure, MixFlowStartPressure> MixFlowStartPressure { get; }
        public OptionInputQuery<MixFlowStopPressure, MixFlowStopPressure> MixFlowStopPressure { get; }
        public OptionInputQuery<MixFlowStopVolume, MixFlowStopVolume> MixFlowStopVolume { get; }
        public OptionInputQuery<bool, bool> StopMixingOnFlowStop { get; }
        public OptionInputQuery<bool, bool> ResetTotalizerOnFlowStop { get; }
        public Query<(int p, int i, int d)> ReadPID { get; }

        public MixControl(Device device)
        {
            Device = device;

            PossibleControlTypes = new Query<ImmutableList<Statistic>>(async () =>
            {
                string command = "LV *";
                // Accepts the device ID followed by zero or more integers. Each integer is mapped
                // to a statistic through FeatureProperties.Statistics.Find, so an empty list is a
                // valid result here; ControlType rejects that case later.
                Parser<ImmutableList<Statistic>> parser =
                    from _deviceID in Parse.IgnoreCase(Device.DeviceID).VisibleToken()
                    from statIDs in Int.VisibleToken().Many()
                    select statIDs.Select(FeatureProperties.Statistics.Find).ToImmutableList();
                return parser.Parse(await Device.Transact(command));
            });
            ControlType = new OptionInputQuery<Statistic, Statistic>(async write =>
            {
                string command = "LV";
                // When writing, the main-line control type is set to the same statistic before LV
                // is sent with its ID, so the consistency check below can pass.
                if (write.HasValue(out Statistic written))
                {
                    command += $" {written.ID}";
                    await Device.Control.WriteType(Cyvira.Core.Data.ControlType.Statistic(written));
                }
                Parser<int> parser =
                    from _deviceID in Parse.IgnoreCase(Device.DeviceID).VisibleToken()
                    from statID_ in Int.VisibleToken()
                    select statID_;
                int statID = parser.Parse(await Device.Transact(command));
                // A reply of 1 is not kept as the result. The first possible statistic is written
                // to the main line and to LV instead, and the new reply must echo its ID or an
                // exception is thrown.
                if (statID == 1)
                {
                    ImmutableList<Statistic> possible = await PossibleControlTypes.ResultOrRun();
                    if (!possible.Any())
                        throw new Exception("MixModule has no possible control types.");
                    Statistic statistic = possible.First();
                    await Device.Control.WriteType(Cyvira.Core.Data.ControlType.Statistic(statistic));
                    command = $"LV {statistic.ID}";
                    statID = parser.Parse(await Device.Transact(command));
                    if (statID != statistic.ID)
                        throw new Exception("MixModule failed to set control type to a statistic.");
                }
                Statistic maybeMix = FeatureProperties.Statistics.Find(statID);
                // The main-line control type must hold a statistic with the same ID as the LV
                // reply. If it holds none, mainStatistic is null and the message shows "None".
                if (!(await Device.Control.ReadType.Run()).HasControl(out Statistic mainStatistic) || mainStatistic.ID != statID)
                    throw new Exception($"Expected main-line Control Type ({mainStatistic?.Name ?? "None"}) to match LV Control Type ({maybeMix.Name}).");
                return maybeMix;
            });
            Setpoint = new OptionInputQuery<double, Reading>(async write =>
            {
                if (write.HasValue(out double writeValue))
                {
                    // Both branches send the same "S" command with seven decimal places. Plain
                    // Transact is used only on version 5.9.0 or later with bit 4 of register 96
                    // clear; every other case uses TransactTableAll with a 2 in the second
                    // TransactSettings slot.
                    var version = await Device.ManufactureInfo.ReadModernVersion.ResultOrRun();
                    if (version.AtLeast(5, 9, 0) &&
                        !(await Device.Registers.Read.ResultOrRun(96)).BitsEnabled(4))
                    {
                        string command = $"S {writeValue.ToStringPlaces(7)}";
                        await Device.Transact(command);
                    }
                    else
                    {
                        string command = $"S {writeValue.ToStringPlaces(7)}";
                        await Device.TransactTableAll(command, new TransactSettings(default, 2, default, default, default));
                    }
                }
                // The setpoint is read back whether or not a value was written. It is reported in
                // the control statistic's default unit, and a five-second TimeSpan is passed when
                // obtaining the control type.
                var statistic = await ControlType.ResultOrRun(TimeSpan.FromSeconds(5));
                var units = await Device.Measurement.ReadDefaultUnit.ResultOrRun(statistic);
                // For example, statistic ID 34 and unit ID 12 give the request "DV 1 34:12".
                string query = $"DV 1 {statistic.ID}:{units.ID}";
                string value = await Device.Transact(query);
                // The reply is parsed as a bare number with no device ID prefix. Anything
                // non-numeric throws, with the reply text included in the message.
                if (value.ParseDouble().HasValue(out double raw))
                {
                    return new Reading(new MeasurementInfo(statistic, units), raw);
                }
                throw new Exception($"Unexpected non-numeric value ({value}) when querying setpoint from device.");
            });
            MixFlowStartPressure = new OptionInputQuery<MixFlowStartPressure, MixFlowStartPressure>(async write =>
            {
                string command = "MXRBP";
                // Mode 1 is sent for "none"; mode 2 is sent with the lower pressure, and
                // RequireValue throws its message if that reading has no value. Any other subtype
                // throws before anything is sent.
                write.IfSome(x =>
                {
                    switch (x)
                    {
                        case MixFlowStartPressureNone _:
                            command += " 1";
                            break;
                        case MixFlowStartLowerPressure lower:
                            command += $" 2 {lower.LowerPressure.Value.RequireValue("Mix Flow Start Lower Pressure is required").ToStringPlaces(7)}";
                            break;
                        default:
                            throw new Exception($"Unexpected MixFlowStartPressure type ({x.GetType().Name}).");
                    }
                });
                // Only the integer 1 satisfies this parser, so a mode-2 reply fails here and falls
                // to the next alternative.
                var noneParser =
                    from mode in Int.Where(x => x == 1).VisibleToken()
                    select new MixFlowStartPressureNone();
                // A mode-2 reply carries the pressure followed by a unit ID. For example, "<id> 2
                // 14.5 3" yields a lower pressure of 14.5 in pressure unit 3.
                var lowerPressureParser =
                    from mode in Int.Where(x => x == 2).VisibleToken()
                    from lowerPressure in Double.VisibleToken()
                    from unitID in Int.VisibleToken()
                    select new MixFlowStartLowerPressure(new Reading(new MeasurementInfo(Category.Pressure, unitID), lowerPressure));
                Parser<MixFlowStartPressure> parser =
                    from _deviceID in Parse.IgnoreCase(Device.DeviceID).VisibleToken()
                    from mixFlowStartPressure in ((Parser<MixFlowStartPressure>)noneParser).Or(lowerPressureParser)
                    select mixFlowStartPressure;
                return parser.Parse(await Device.Transact(command));
            });
            MixFlowStopPressure = new OptionInputQuery<MixFlowStopPressure, MixFlowStopPressure>(async write =>
            {
                string command = "MXREP";
                // Uses the same mode 1 and mode 2 encoding as MXRBP, but the value written is the
                // upper pressure.
                write.IfSome(x =>
                {
                    switch (x)
                    {
                        case MixFlowStopPressureNone _:
                            command += " 1";
                            break;
                        case MixFlowStopUpperPressure upper:
                            command += $" 2 {upper.UpperPressure.Value.RequireValue("Mix Flow Stop Upper Pressure is required").ToStringPlaces(7)}";
                            break;
                        default:
                            throw new Exception($"Unexpected MixFlowStopPressure type ({x.GetType().Name}).");
                    }
                });
                var noneParser =
                    from mode in Int.Where(x => x == 1).VisibleToken()
                    select new MixFlowStopPressureNone();
                // A reply such as "<id> 2 30 3" yields an upper stop pressure of 30 in pressure
                // unit 3.
                var upperPressureParser =
                    from mode in Int.Where(x => x == 2).VisibleToken()
                    from upperPressure in Double.VisibleToken()
                    from unitID in Int.VisibleToken()
                    select new MixFlowStopUpperPressure(new Reading(new MeasurementInfo(Category.Pressure, unitID), upperPressure));
                Parser<MixFlowStopPressure> parser =
                    from _deviceID in Parse.IgnoreCase(Device.DeviceID).VisibleToken()
                    from mixFlowStopPressure in ((Parser<MixFlowStopPressure>)noneParser).Or(upperPressureParser)
                    select mixFlowStopPressure;
                return parser.Parse(await Device.Transact(command));
            });
            MixFlowStopVolume = new OptionInputQuery<MixFlowStopVolume, MixFlowStopVolume>(async write =>
            {
                string command = "MXREV";
                // Uses the same encoding as the pressure commands, but the value is an upper
                // volume and the parsed unit belongs to Category.Volume.
                write.IfSome(x =>
                {
                    switch (x)
                    {
                        case MixFlowStopVolumeNone _:
                            command += " 1";
                            break;
                        case MixFlowStopUpperVolume upper:
                            command += $" 2 {upper.UpperVolume.Value.RequireValue("Mix Flow Stop Upper Volume is required").ToStringPlaces(7)}";
                            break;
                        default:
                            throw new Exception($"Unexpected MixFlowStopVolume type ({x.GetType().Name}).");
                    }
                });
                var noneParser =
                    from mode in Int.Where(x => x == 1).VisibleToken()
                    select new MixFlowStopVolumeNone();
                var upperVolumeParser =
                    from mode in Int.Where(x => x == 2).VisibleToken()
                    from upperVolume in Double.VisibleToken()
                    from unitID in Int.VisibleToken()
                    select new MixFlowStopUpperVolume(new Reading(new MeasurementInfo(Category.Volume, unitID), upperVolume));
                Parser<MixFlowStopVolume> parser =
                    from _deviceID in Parse.IgnoreCase(Device.DeviceID).VisibleToken()
                    from mixFlowStopVolume in ((Parser<MixFlowStopVolume>)noneParser).Or(upperVolumeParser)
                    select mixFlowStopVolume;
                return parser.Parse(await Device.Transact(command));
            });
            // Both flags live in the single MXREA action value: this one uses mask 1 and the next
            // uses mask 2.
            StopMixingOnFlowStop = new OptionInputQuery<bool, bool>(async write => await BitQuery(write, 1));
            ResetTotalizerOnFlowStop = new OptionInputQuery<bool, bool>(async write => await BitQuery(write, 2));
            async Task<bool> BitQuery(Option<bool> write, int mask)
            {
                // The field is read first so a write can be built from the current value. The mask
                // and the new bits (the mask when true, 0 when false) go to IntegrateBits, which
                // keeps the other flag's bit in the command. Without a write, the same bare query
                // is simply sent twice.
                string command = "MXREA";
                var parser =
                    from _deviceID in Parse.IgnoreCase(Device.DeviceID).VisibleToken()
                    from actions in Int.VisibleToken()
                    select actions;
                var current = parser.Parse(await Device.Transact(command));
                write.IfSome(x => command += $" {current.IntegrateBits(mask, x ? mask : 0)}");
                // The result comes from the reply to the second command, so after a write it
                // reflects what the device reports rather than the value requested.
                return parser.Parse(await Device.Transact(command)).BitsEnabled(mask);
            }
            // Register 22 supplies d and register 23 supplies i, while the tuple is returned in
            // (p, i, d) order. WritePID uses the same register mapping.
            ReadPID = new Query<(int p, int i, int d)>(async () =>
            {
                var p = await Device.Registers.Read.Run(21, 3);
                var d = await Device.Registers.Read.Run(22, 3);
                var i = await Device.Registers.Read.Run(23, 3);
                return (p.Value, i.Value, d.Value);
            });
        }
        /// <summary>
        /// The three registers are written one at a time in the order p, d, i. If a later write
        /// fails, the earlier registers keep their new values.
        /// </summary>
        public async Task WritePID(int p, int i, int d)
        {
            await Device.Registers.Write(new Register(21, p));
            await Device.Registers.Write(new Register(22, d));
            await Device.Registers.Write(new Register(23, i));
        }
    }
}
