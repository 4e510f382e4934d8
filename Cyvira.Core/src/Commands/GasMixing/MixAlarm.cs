/*
 * Reads or writes three mixing-alarm settings on a Device: the on/off toggle, the standard volume,
 * and per-gas limits. Each query builds a command, appending an argument only when a value is
 * given, so an empty option reads the setting and a present one writes it. The command goes
 * through Device.Transact, and the reply must begin with the device's ID, matched ignoring case,
 * before the setting's fields are parsed.
 */
using System;
using System.Linq;

using Sprache;

using Cyvira.Core.Util;
using Cyvira.Core.Data;
using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;

namespace Cyvira.Core.Commands.GasMixing
{
    using Gas = Cyvira.Core.Data.Gas;

    public class MixAlarm
    {
        private readonly Device Device;

        public OptionInputQuery<bool, bool> Toggle { get; }
        public OptionInputQuery<double, Reading> StandardVolume { get; }
        public OptionKeyedInputQuery<Gas, (int, int), AlarmLimit> Limit { get; }

        public MixAlarm(Device device)
        {
            Device = device;

            Toggle = new OptionInputQuery<bool, bool>(
                async (write) =>
                {
                    string command = "MXME";
                    write.IfSome(x => command += $" {(x ? 'Y' : 'N')}");

                    // In the reply, any character other than N or n after the device ID reads as
                    // enabled.
                    var parser = from _deviceID in ParseUtil.VisibleToken(Sprache.Parse.IgnoreCase(Device.DeviceID))
                                 from toggle in ParseUtil.VisibleToken(ParseUtil.Visible).Select(x => char.ToUpper(x) != 'N')
                                 select toggle;

                    string reply = await Device.Transact(command);
                    // Sprache's Parse throws rather than returning a default when the reply does
                    // not match.
                    return parser.Parse(reply);
                });

            StandardVolume = new OptionInputQuery<double, Reading>(
                async (write) =>
                {
                    string command = "MXV";
                    write.IfSome(x => command += $" {NumUtil.ToStringPlaces(x, 7, false)}");

                    var parser = from _deviceID in ParseUtil.VisibleToken(Sprache.Parse.IgnoreCase(Device.DeviceID))
                                 from standardVolume in ParseUtil.VisibleToken(ParseUtil.Double)
                                 from unitID in ParseUtil.VisibleToken(ParseUtil.Int)
                                 select new Reading(new MeasurementInfo(9, unitID), standardVolume);

                    string reply = await Device.Transact(command);
                    return parser.Parse(reply);
                });

            Limit = new OptionKeyedInputQuery<Gas, (int, int), AlarmLimit>(
                async (gas, write) =>
                {
                    string command = $"MXPLS {gas.ID}";
                    // The tuple is sent as two integers, Item1 then Item2; the reply parser reads
                    // them back as minimum then maximum ppb.
                    write.IfSome(x => command += $" {x.Item1} {x.Item2}");

                    var parser = from _deviceID in ParseUtil.VisibleToken(Sprache.Parse.IgnoreCase(Device.DeviceID))
                                 from _gasID in ParseUtil.Expected(ParseUtil.VisibleToken(ParseUtil.Int).Where(x => x == gas.ID), $"exactly '{gas.ID}'")
                                 from minPPB in ParseUtil.VisibleToken(ParseUtil.Int)
                                 from maxPPB in ParseUtil.VisibleToken(ParseUtil.Int)
                                 select new AlarmLimit(gas, minPPB, maxPPB);

                    string reply = await Device.Transact(command);
                    return parser.Parse(reply);
                });
        }
    }
}
