// Stand-in for a gas flow instrument on a serial port (no device here): a Cyvira mass flow controller answering "<ID> <command>" ASCII lines and Modbus reads/writes of its registers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DeviceSimulator
{
    public class CyviraDevice : SimDevice
    {
        public string Version = "10v13.0-R23";
        static readonly string[] BaseGases = { "Air", "Ar", "CH4", "CO", "CO2", "C2H6", "H2", "He", "N2", "N2O", "Ne", "O2", "C3H8", "nC4H10", "C2H2", "C2H4", "iC4H10", "Kr", "Xe", "SF6" };

        static readonly Dictionary<int, double> PressureUnits = new Dictionary<int, double> { [10] = 1, [2] = 6894.757, [3] = 68.94757, [4] = 6.894757, [5] = 0.006894757, [6] = 68.94757, [7] = 0.06894757, [13] = 51.71493, [22] = 0.06804596 };
        static readonly Dictionary<int, double> FlowUnits = new Dictionary<int, double> { [2] = 1e6, [3] = 1000 / 60.0, [4] = 1000, [5] = 60000, [6] = 1 / 60.0, [7] = 1, [8] = 60, [11] = 1000 / 60.0, [12] = 1000, [13] = 60000, [14] = 0.001, [15] = 0.06, [16] = 1.44, [18] = 0.0353147, [19] = 2.118880, [34] = 916.1496, [37] = 0.9161496, [42] = 916.1496 };
        static readonly Dictionary<int, double> TotalUnits = new Dictionary<int, double> { [2] = 1e6, [3] = 1000, [4] = 1, [6] = 1000, [7] = 0.001, [9] = 0.0353147, [33] = 916.1496, [34] = 0.9161496 };
        static readonly Dictionary<int, double> ValveUnits = new Dictionary<int, double> { [63] = 1, [2] = 640 };

        readonly Dictionary<int, string> Registers = new Dictionary<int, string>();
        readonly Dictionary<int, int> Units = new Dictionary<int, int> { [2] = 10, [3] = 2, [4] = 7, [5] = 7, [8] = 4, [9] = 4, [13] = 63 };
        readonly Dictionary<int, string> Gases = new Dictionary<int, string>();
        readonly Dictionary<int, string> Mixes = new Dictionary<int, string>();
        readonly Dictionary<int, int> Averaging = new Dictionary<int, int> { [2] = 20, [4] = 50 };
        double SetpointFraction, ActualFraction, FlowTare, PressureTare, Total, TotalTime, RampRate, TuneMaxFlow = 20;
        int RampUnit = 4, TuneStatus, TuneResult, TuneSpeed = 2, TuneGoal = 500, TuneAlgorithm, BootState, BootResult, WakeLines;
        bool Boot;
        DateTime TuneStart;
        DateTime Last = DateTime.UtcNow;

        public CyviraDevice(string id, int modbusID)
        {
            AsciiID = id;
            ModbusID = modbusID;
            for (var i = 0; i < BaseGases.Length; i++)
                Gases[i] = BaseGases[i];
            var defaults = new Dictionary<int, int>
            {
                [16] = 0x00C7, [17] = id[0] * 256 + 240 + 2, [18] = 0, [19] = 0, [20] = 0x4000, [21] = 100, [22] = 2000, [23] = 500,
                [38] = 1, [48] = 0x200, [53] = 0, [76] = 123456, [85] = 2, [87] = 0, [89] = 0, [90] = 0, [92] = 0, [96] = 0, [97] = 0, [98] = 0, [99] = 0,
                [112] = 405300, [122] = 37, [125] = 8, [137] = 29815000, [138] = 1469590, [139] = 27315000, [140] = 1469590, [141] = 400, [147] = 7,
            };
            foreach (var kv in defaults)
                Registers[kv.Key] = kv.Value.ToString(Inv);
        }

        public override string Describe => $"Cyvira '{AsciiID}' (Modbus {ModbusID}), firmware {Version}";

        int Reg(int n) => Registers.TryGetValue(n, out var s) ? (int)double.Parse(s, Inv) : 0;
        double RegF(int n) => Registers.TryGetValue(n, out var s) ? double.Parse(s, Inv) : 0;
        int ControlStat => Reg(122);
        int TotalizerBits => Reg(48) & 0x300;
        double Baro => Reg(112) / 4.0 / 6894.757;

        static int Group(int stat) => stat switch
        {
            2 or 6 or 7 or 15 or 34 or 38 or 39 or 66 or 70 or 79 or 98 or 102 or 111 => 2,
            3 or 16 or 20 => 3,
            4 or 17 or 36 or 49 or 68 or 81 or 100 or 113 => 4,
            5 or 37 or 69 or 101 => 5,
            8 or 11 => 8,
            9 or 12 => 9,
            13 or 45 => 13,
            _ => 0,
        };

        static Dictionary<int, double> UnitTable(int group) => group switch
        {
            2 => PressureUnits,
            4 or 5 => FlowUnits,
            8 or 9 => TotalUnits,
            13 => ValveUnits,
            _ => null,
        };

        static double FullScale(int group) => group switch { 2 => 160, 3 => 100, 4 => 20, 5 => 20, 13 => 100, _ => 0 };

        static bool UnitKnown(int group, int unit) => group == 3 ? unit >= 2 && unit <= 5 : UnitTable(group)?.ContainsKey(unit) == true || ((unit == 62 || unit == 63) && FullScale(group) > 0);

        static double ToUnit(int group, double value, int unit)
        {
            if (group != 13 && (unit == 62 || unit == 63))
                return value / FullScale(group) * (unit == 62 ? 64000 : 100);
            if (group == 3)
                return unit switch { 3 => value * 1.8 + 32, 4 => value + 273.15, 5 => (value + 273.15) * 1.8, _ => value };
            return value * UnitTable(group)[unit];
        }

        void Update()
        {
            var now = DateTime.UtcNow;
            var dt = (now - Last).TotalSeconds;
            Last = now;
            var tau = LoopTau / 1000;
            var target = ControlStat == 1 ? 0 : SetpointFraction;
            ActualFraction += (target - ActualFraction) * (1 - Math.Exp(-dt / tau));
            if (TotalizerBits == 0x100 || TotalizerBits == 0x200)
            {
                var batch = RegF(92);
                Total += (TotalizerBits == 0x100 ? VolumeFlow : MassFlow) * dt / 60;
                if (batch > 0 && Total > batch)
                    Total = batch;
                TotalTime += dt;
            }
        }

        double RawMassFlow => (ControlStat == 36 || ControlStat == 37 ? ActualFraction : ControlStat == 45 ? ActualFraction * 0.9 : 0) * FullScale(5) + 0.012;
        double MassFlow => RawMassFlow - FlowTare;
        double RawPressure => (ControlStat == 34 ? ActualFraction * FullScale(2) : Baro) + 0.03;
        double Pressure => RawPressure - PressureTare;
        double Temperature => 24.85;
        double VolumeFlow => MassFlow * (Temperature + 273.15) / 298.15 * 14.6959 / Pressure;
        double Valve => ControlStat == 1 ? 0 : ValveAt(ActualFraction);
        double ValveAt(double fraction) => Math.Clamp(fraction * 55 + 8 + Reg(53) / 655.35, 0, 100);

        // The control loop as a first-order lag plus dead time, in ms and % of the step. P (register 21) sets the time constant
        // and how fast the valve travels (P/100 % of drive per ms); I (23) against D (22) sets the overshoot; the flow averaging adds to both.
        const double Noise = 0.02; // of the flow or pressure reading, in its base unit
        double LoopTau => Averaging[4] + 20000.0 / Math.Max(Reg(21), 1);
        double LoopOvershoot => 0.06 * Reg(21) * Reg(23) / Math.Max(Reg(22), 1);
        double LoopDelay(double step) => 15 + Averaging[4] / 2.0 + 55 * Math.Abs(step) * 100 / Math.Max(Reg(21), 1);
        // Delay, time constant, 10-90 % rise and bandwidth (Hz) of a step of the given fraction of full scale.
        string LoopResponse(double step) => string.Join(" ", new[] { LoopDelay(step), LoopTau, 2.2 * LoopTau, 1000 / (2 * Math.PI * LoopTau) }.Select(x => x.ToString("0.###", Inv)));

        double? Value(int stat)
        {
            if (stat == 32)
                stat = ControlStat;
            switch (stat)
            {
                case 2: return Pressure;
                case 3: return Temperature;
                case 4: return VolumeFlow;
                case 5: return MassFlow;
                case 6: return Pressure - Baro;
                case 8: return TotalizerBits == 0x100 ? Total : null;
                case 9: return TotalizerBits == 0x200 ? Total : null;
                case 11: return TotalizerBits == 0x100 && RegF(92) > 0 ? RegF(92) - Total : null;
                case 12: return TotalizerBits == 0x200 && RegF(92) > 0 ? RegF(92) - Total : null;
                case 13: return Valve;
                case 15: return Baro;
                case 34: case 36: case 37: case 45: return stat == ControlStat ? SetpointFraction * FullScale(Group(stat)) : null;
                default: return null;
            }
        }

        string Token(int stat, int? unit = null)
        {
            if (stat == 700)
                return AsciiID;
            if (stat == 703)
            {
                var gas = Gases.TryGetValue(Reg(125), out var name) ? name : "Gas" + Reg(125);
                var width = (Reg(87) & 128) != 0 ? 7 : (Reg(96) & 32) != 0 ? 6 : 0;
                return width == 0 ? gas : gas.PadRight(width).Substring(0, width);
            }
            var group = Group(stat == 32 ? ControlStat : stat);
            var value = Value(stat);
            if (value == null || group == 0)
                return "--";
            var u = unit ?? Units[group];
            if (!UnitKnown(group, u))
                return "--";
            var decimals = group == 4 || group == 5 || group == 8 || group == 9 ? 3 : 2;
            return Num(ToUnit(group, value.Value, u), decimals, decimals + 4);
        }

        List<int> FrameStats()
        {
            var stats = new List<int> { 700, 2, 3, 4, 5 };
            if (ControlStat != 1)
                stats.Add(ControlStat);
            if (TotalizerBits == 0x100)
                stats.Add(8);
            if (TotalizerBits == 0x200)
                stats.Add(9);
            stats.Add(703);
            return stats;
        }

        List<string> Frame() => new List<string> { string.Join(" ", FrameStats().Select(s => Token(s))) };

        List<string> Reply(string text) => new List<string> { AsciiID + " " + text };

        List<string> ManufactureLines() => new List<string>
        {
            $"{AsciiID} M00 Cyvira Instruments",
            $"{AsciiID} M01 Simulated flow instrument",
            $"{AsciiID} M02 www.example.com",
            $"{AsciiID} M03 Phone 000-000-0000",
            $"{AsciiID} M04 Model Number MC-20SLPM-D",
            $"{AsciiID} M05 Serial Number {Reg(76)}",
            $"{AsciiID} M06 Date Manufactured 2024-01-15",
            $"{AsciiID} M07 Date Calibrated 2024-01-20",
            $"{AsciiID} M08 Calibrator SIM",
            $"{AsciiID} M09 Software Revision {Version}",
        };

        List<string> RegisterReply(int n) => Reply($"{n} = {(Registers.TryGetValue(n, out var s) ? s : "0")}");

        public override List<string> Ascii(string command)
        {
            Update();
            if (Boot)
                return Bootloader(command);
            var cmd = command.StartsWith(" ") ? command.Substring(1).Trim() : command.Trim();
            var args = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Match m;

            if (cmd.Length == 0)
                return Frame();
            if ((m = Regex.Match(cmd, @"^@=(\S)$")).Success)
            {
                AsciiID = m.Groups[1].Value;
                Registers[17] = (AsciiID[0] * 256 + (Reg(17) & 0xFF)).ToString(Inv);
                return Frame();
            }
            if ((m = Regex.Match(cmd, @"^(?:\$\$)?R(\d+)$")).Success)
                return RegisterReply(int.Parse(m.Groups[1].Value));
            if ((m = Regex.Match(cmd, @"^(?:\$\$)?W(\d+)=(-?[\d.]+)$")).Success)
            {
                var n = int.Parse(m.Groups[1].Value);
                Registers[n] = m.Groups[2].Value;
                return RegisterReply(n);
            }
            if (Regex.IsMatch(cmd, @"^-?\d+$"))
            {
                if (ControlStat == 1)
                    return Reply("?");
                var counts = int.Parse(cmd);
                SetpointFraction = Math.Clamp((Reg(18) & 0x300) switch
                {
                    0x100 => -counts / 64000.0,
                    0x200 => (counts - 32000) / 32000.0,
                    _ => counts / 64000.0,
                }, -1, 1);
                return Frame();
            }
            switch (args[0].ToUpperInvariant())
            {
                case "VE":
                    return Reply(Version);
                case "S":
                    if (ControlStat == 1 || args.Length < 2 || !double.TryParse(args[1], System.Globalization.NumberStyles.Float, Inv, out var sp))
                        return Reply("?");
                    var spGroup = Group(ControlStat);
                    SetpointFraction = Math.Clamp(sp / ToUnit(spGroup, FullScale(spGroup), Units[spGroup]), -1, 1);
                    return Frame();
                case "FPF":
                    {
                        var stat = args.Length > 1 ? int.Parse(args[1]) : 0;
                        var group = Group(stat == 32 ? ControlStat : stat);
                        if (group == 0)
                            return Reply("?");
                        var unit = args.Length > 2 && UnitKnown(group, int.Parse(args[2])) ? int.Parse(args[2]) : Units[group];
                        var scale = new[] { 38, 39, 49 }.Contains(stat) || group == 8 || group == 9 ? 0 : ToUnit(group, FullScale(group), unit);
                        return Reply($"{scale.ToString("0.###", Inv)} {unit}");
                    }
                case "FPS":
                    {
                        if (args.Length < 6 || !int.TryParse(args[4], out var group) || !int.TryParse(args[5], out var unit) || !Units.ContainsKey(group) || !UnitKnown(group, unit))
                            return Reply("?");
                        Units[group] = unit;
                        return Reply($"{group} {unit}");
                    }
                case "DV":
                    return new List<string>
                    {
                        string.Join(" ", args.Skip(2).Select(a =>
                        {
                            var p = a.Split(':');
                            return Token(int.Parse(p[0]), p.Length > 1 ? int.Parse(p[1]) : null);
                        })),
                    };
                case "SR":
                    if (args.Length >= 3)
                    {
                        RampRate = double.Parse(args[1], Inv);
                        RampUnit = int.Parse(args[2]);
                    }
                    return Reply($"{RampRate.ToString(Inv)} {Units[Group(ControlStat)]} {RampUnit}");
                case "DCA":
                    {
                        var which = args.Length > 1 && args[1] == "2" ? 2 : 4;
                        if (args.Length > 2)
                            Averaging[which] = int.Parse(args[2]);
                        return Reply($"{which} {Averaging[which]}");
                    }
                case "$$V":
                    FlowTare = RawMassFlow;
                    return Frame();
                case "$$P":
                    PressureTare = RawPressure - Baro;
                    return Frame();
                case "$$T":
                    Total = 0;
                    TotalTime = 0;
                    return Frame();
                case "$$L":
                case "$$U":
                    return Frame();
                case "??M*":
                    return ManufactureLines();
                case "??D*":
                    return FrameStats().Select(s => $"{AsciiID} {s}" + (s == 700 || s == 703 ? "" : $" {Units[Group(s)]}")).ToList();
                case "??G*":
                    return Gases.OrderBy(g => g.Key).Select(g => $"{AsciiID} G{g.Key} {g.Value}").ToList();
                case "GC":
                    return args.Length > 1 && int.TryParse(args[1], out var gc) && Mixes.TryGetValue(gc, out var parts) ? Reply($"{gc} {parts}") : Reply("?");
                case "GD":
                    if (args.Length > 1 && int.TryParse(args[1], out var gd) && Mixes.Remove(gd))
                    {
                        Gases.Remove(gd);
                        return Reply(gd.ToString(Inv));
                    }
                    return Reply("?");
                case "GM":
                    return AddMix(args);
                case "FIRMWARE":
                    return Bootloader(command);
                case "LCTR":
                    return Tune(args.Length > 1 ? int.Parse(args[1]) : -1);
                case "LCTCS":
                    if (args.Length > 3)
                        (TuneSpeed, TuneGoal, TuneAlgorithm) = (int.Parse(args[1]), int.Parse(args[2]), int.Parse(args[3]));
                    return Reply($"{TuneSpeed} {TuneGoal} {TuneAlgorithm}");
                case "LCTCF":
                    if (args.Length > 1)
                        TuneMaxFlow = FromMassUnit(double.Parse(args[1], Inv));
                    return Reply($"{ToUnit(5, TuneMaxFlow, Units[5]).ToString("0.###", Inv)} {Units[5]}");
                case "LCRC":
                    return ResponseAnalysis(double.Parse(args[1], Inv), args.Length > 2 ? int.Parse(args[2]) : 2);
                case "QLGTP":
                    {
                        // The run's last step: up from no flow to the maximum flow, with the present gains.
                        var step = TuneMaxFlow / FullScale(5);
                        return Reply($"{(args.Length > 1 ? args[1] : "1")} 0 {(args.Length > 2 ? args[2] : "1")} {TuneAlgorithm} {Reg(21)} {Reg(23)} {Reg(22)} {LoopResponse(step)} {LoopOvershoot.ToString("0.###", Inv)} {Noise.ToString(Inv)} {ToUnit(5, TuneMaxFlow, Units[5]).ToString("0.###", Inv)} {ValveAt(step).ToString("0.##", Inv)}");
                    }
            }
            if ((m = Regex.Match(cmd, @"^\?\?M(\d)$")).Success)
                return new List<string> { ManufactureLines()[int.Parse(m.Groups[1].Value)] };
            if ((m = Regex.Match(cmd, @"^\?\?G(\d+)$")).Success)
                return Gases.TryGetValue(int.Parse(m.Groups[1].Value), out var name) ? Reply($"G{m.Groups[1].Value} {name}") : Reply("?");
            return Reply("?");
        }

        double FromMassUnit(double value) => value / ToUnit(5, 1, Units[5]);

        List<string> Tune(int action)
        {
            if (action >= 1 && action <= 3)
            {
                if (ControlStat == 1)
                    return Reply("0 5");
                (TuneStatus, TuneResult, TuneStart) = (1, -1, DateTime.UtcNow);
                if (action == 2)
                    System.Threading.Thread.Sleep(3000);
            }
            else if (action == 0 && TuneStatus != 0)
                (TuneStatus, TuneResult) = (0, 1);
            else if (action == 4 && TuneStatus == 1)
                TuneStatus = 2;
            else if (action == 5 && TuneStatus == 2)
                TuneStatus = 1;
            if (TuneStatus == 1 && (DateTime.UtcNow - TuneStart).TotalSeconds >= 3)
            {
                (TuneStatus, TuneResult) = (0, 0);
                // Time constant and overshoot (%) aimed at: the goal, or the speed mode's; versatility damps more, and PDF halves the overshoot.
                var speed = Math.Clamp(TuneSpeed, 0, 4);
                var goal = speed == 0 ? TuneGoal : new[] { 0, 800, 500, 250, 120 }[speed];
                var overshoot = new[] { 2, 0.5, 1, 3, 6 }[speed] / (TuneAlgorithm == 1 ? 2 : 1);
                var p = Math.Clamp(Math.Round(20000.0 / Math.Max(goal - Averaging[4], 20)), 20, 1000);
                Registers[21] = p.ToString(Inv);
                Registers[23] = (5 * p).ToString(Inv);
                Registers[22] = Math.Clamp(Math.Round(0.06 * p * 5 * p / overshoot), 1, 65535).ToString(Inv);
            }
            return Reply($"{TuneStatus} {TuneResult}");
        }

        List<string> ResponseAnalysis(double setpoint, int seconds)
        {
            if (ControlStat == 1)
                return Reply("?");
            var group = Group(ControlStat);
            var start = SetpointFraction;
            SetpointFraction = Math.Clamp(setpoint / ToUnit(group, FullScale(group), Units[group]), -1, 1);
            var step = SetpointFraction - start;
            System.Threading.Thread.Sleep(seconds * 1000);
            // Notes: window shorter than the delay plus 2 time constants, overshoot past 25 %, step within the noise.
            var notes = (seconds * 1000 < LoopDelay(step) + 2 * LoopTau ? 1 : 0) | (LoopOvershoot > 25 ? 2 : 0) | (Math.Abs(step) * FullScale(group) < Noise ? 4 : 0);
            return Reply($"0 {notes} {LoopOvershoot.ToString("0.###", Inv)} {LoopResponse(step)}");
        }

        // Firmware line: Base64 text + 3-char Base64 CRC-16 of it; the status asked after the lines marks the image complete.
        List<string> Bootloader(string command)
        {
            var modern = int.Parse(Version.Split('v')[0], Inv) >= 10;
            List<string> Status() => Reply((modern ? "B 24 0 " : "1 ") + $"{BootResult} {BootState}");
            if (command.Trim() == "FIRMWARE UPDATE")
            {
                (Boot, BootResult, BootState) = (true, 0, 0);
                return Reply("FIRMWARE UPDATE");
            }
            // The two wake lines after a baud change get no reply; the third bare line gets the status.
            if (command == "" && WakeLines > 0)
            {
                WakeLines--;
                return null;
            }
            if (command == "" || command == "E" || command == "R")
            {
                if (command == "" && BootState == 2)
                    BootState = 3;
                if (command == "E")
                    (BootResult, BootState) = (0, 1);
                Boot = command != "R";
                return Status();
            }
            if (command.Length == 2 && command[0] == 'B')
            {
                (BootResult, WakeLines) = (command[1] >= '0' && command[1] <= '7' ? 0 : 2, 2);
                return null;
            }
            if (command.Length == 6 && command[0] == 'b')
            {
                (BootResult, WakeLines) = (Crc16(command.Substring(0, 3)) == command.Substring(3) ? 0 : 2, 2);
                return null;
            }
            var data = command.Substring(0, Math.Max(0, command.Length - 3));
            if (BootState != 1 && BootState != 2)
                BootResult = 3;
            else if (data.Length > 0 && Crc16(data) == command.Substring(data.Length) && Convert.TryFromBase64String(data.PadRight((data.Length + 3) / 4 * 4, '='), new byte[data.Length], out _))
                (BootResult, BootState) = (0, 2);
            else
                (BootResult, BootState) = (2, 5);
            return modern ? null : Status();
        }

        static string Crc16(string text)
        {
            var crc = 0xFFFF;
            foreach (var c in text)
            {
                crc ^= c;
                for (var i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xD175 : crc >> 1;
            }
            return Convert.ToBase64String(new[] { (byte)(crc >> 8), (byte)crc }).TrimEnd('=');
        }

        public List<string> Broadcast(string command)
        {
            Match m;
            if ((m = Regex.Match(command, @"^W17=(\d+)$")).Success)
            {
                var n = int.Parse(m.Groups[1].Value);
                AsciiID = ((char)(n >> 8)).ToString();
                Registers[17] = ((n & 0xFF00) | (Reg(17) & 0xFF)).ToString(Inv);
                return RegisterReply(17);
            }
            if ((m = Regex.Match(command, @"^=I(\S)$")).Success)
                AsciiID = m.Groups[1].Value;
            return null;
        }

        List<string> AddMix(string[] args)
        {
            if (args.Length < 7 || args.Length % 2 != 1)
                return Reply("?");
            var components = new List<(double pct, int gas)>();
            for (var i = 3; i + 1 < args.Length; i += 2)
            {
                if (!double.TryParse(args[i], System.Globalization.NumberStyles.Float, Inv, out var pct) || !int.TryParse(args[i + 1], out var gas) || !Gases.ContainsKey(gas))
                    return Reply("?");
                components.Add((pct, gas));
            }
            var slot = Enumerable.Range(236, 20).FirstOrDefault(s => !Gases.ContainsKey(s));
            if (slot == 0 || Math.Abs(components.Sum(c => c.pct) - 100) > 0.1)
                return Reply("?");
            Gases[slot] = args[1];
            Mixes[slot] = string.Join(" ", components.Select(c => $"{c.gas}={c.pct.ToString("0.00", Inv)}%"));
            return Reply($"{slot} {args[1]}");
        }

        public override ushort[] ReadRegisters(int address, int count)
        {
            if (address + count > 1024)
                return null;
            Update();
            return Enumerable.Range(address, count).Select(n => (ushort)Reg(n)).ToArray();
        }

        public override bool WriteRegisters(int address, ushort[] values)
        {
            if (address + values.Length > 1024)
                return false;
            for (var i = 0; i < values.Length; i++)
                Registers[address + i] = values[i].ToString(Inv);
            return true;
        }
    }
}
