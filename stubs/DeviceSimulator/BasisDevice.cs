// Stand-in for a gas flow instrument on a serial port (no device here): a BASIS mass flow controller (firmware 2.8.3) answering "<ID><command>" ASCII lines and Modbus holding registers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DeviceSimulator
{
    public class BasisDevice : SimDevice
    {
        const int SetpointSource = 516, FrozenValve = 517, ValveSetpoint = 518, PGain = 519, IGain = 520, ValveOffset = 521, Batch = 522, LimitMode = 524, TotalizerReset = 525, ValveNow = 526;
        static readonly int[] Bauds = { 4800, 9600, 19200, 38400, 57600, 115200 };
        static readonly string[] FlowUnitNames = { "SCCM", "SNCM", "SLPM", "SNLPM", "g/m", "mg/m", "kg/m", "ug/m", "g/h", "mg/h", "kg/h", "ug/h" };
        static readonly (int id, string name)[] GasTable = { (0, "Air"), (1, "Ar"), (2, "CO2"), (3, "N2"), (4, "O2"), (5, "N2O"), (6, "H2"), (7, "He") };

        readonly Dictionary<int, ushort> R = new Dictionary<int, ushort>();
        double Setpoint, Actual, FlowTare, Total, RampRate;
        DateTime Last = DateTime.UtcNow;

        public BasisDevice(int modbusID, string asciiID)
        {
            Defaults();
            R[45] = (ushort)modbusID;
            R[46] = asciiID[0];
            ModbusID = modbusID;
            AsciiID = asciiID;
        }

        public override string Describe => $"BASIS '{AsciiID}' (Modbus {ModbusID}), firmware 2.8.3";

        void Defaults()
        {
            var values = new Dictionary<int, int>
            {
                [13] = 500, [14] = 1000, [21] = 2, [25] = 2 * 256 + 8 * 16 + 3, [40] = 50, [45] = 1, [46] = 'a', [52] = 2000, [55] = 50, [56] = 0,
                [515] = 0, [SetpointSource] = 1, [FrozenValve] = 0, [ValveSetpoint] = 0, [PGain] = 1000, [IGain] = 500, [ValveOffset] = 0,
                [Batch] = 0, [Batch + 1] = 0, [LimitMode] = 0, [TotalizerReset] = 0, [2048] = 3, [0x8000] = 0,
                [0x1001] = 10, [0x1002] = 0, [0x1003] = 0, [0x1004] = 0, [0x1005] = 0, [0x1006] = 0, [0x1007] = 0, [0x1008] = 0, [0x1009] = 0,
                [0x8304] = 2048, [0x8307] = 2500, [0x9000] = 0, [33280] = 0, [33281] = 0, [33531] = 3, [33548] = 1, [33549] = 34464, [33550] = 2, [33566] = 2,
            };
            foreach (var kv in values)
                R[kv.Key] = (ushort)kv.Value;
            SetString(26, 5, "BS123456");
            for (var i = 0; i < 12; i++)
            {
                R[33864 + 5 * i] = (ushort)(i < GasTable.Length ? GasTable[i].id : 0);
                R[33865 + 5 * i] = 0;
                SetString(33866 + 5 * i, 3, i < GasTable.Length ? GasTable[i].name : "");
            }
        }

        void SetString(int address, int span, string text)
        {
            var padded = text.PadRight(span * 2, '\0');
            for (var i = 0; i < span; i++)
                R[address + i] = (ushort)(padded[2 * i] << 8 | padded[2 * i + 1]);
        }

        double FullScale => (R[33548] << 16 | R[33549]) / 10000.0;
        double BatchSize => R[Batch] << 16 | R[Batch + 1];
        string UnitName => R[33550] < FlowUnitNames.Length ? FlowUnitNames[R[33550]] : "SLPM";
        string GasName => Enumerable.Range(0, 12).Where(i => R[33864 + 5 * i] == R[2048]).Select(i => string.Concat(Enumerable.Range(0, 3).Select(j => R[33866 + 5 * i + j]).SelectMany(v => new[] { (char)(v >> 8), (char)(v & 0xFF) })).Trim('\0')).FirstOrDefault(n => n.Length > 0) ?? "Gas" + R[2048];
        double Valve => R[FrozenValve] != 0 ? R[ValveSetpoint] / 100.0 : Math.Clamp(Actual * 55 + 8 + R[ValveOffset] / 100.0, 0, 100);
        double RawFlow => (R[FrozenValve] != 0 ? Math.Max(0, (Valve - 8) / 55) : Actual) * FullScale + 0.004 * FullScale;
        double Flow => RawFlow - FlowTare;
        double Temperature => 24.85;

        void Update()
        {
            var now = DateTime.UtcNow;
            var dt = (now - Last).TotalSeconds;
            Last = now;
            var tau = 0.2 + R[55] / 1000.0;
            if (R[FrozenValve] == 0)
                Actual += (Setpoint / FullScale - Actual) * (1 - Math.Exp(-dt / tau));
            Total += Flow * dt / 60;
            if (BatchSize > 0 && Total >= BatchSize)
                Total = R[LimitMode] % 2 == 1 ? 0 : BatchSize;
        }

        List<string> Reply(string text) => new List<string> { AsciiID + " " + text };

        string Fmt(double value) => Num(value, R[33531], R[33531] + 3);

        List<string> Frame() => Reply($"{Fmt(Flow)} {Fmt(Setpoint)} {Num(Temperature, 2, 5)} {Num(Valve, 2, 6)} {GasName} {Fmt(Total)} {Fmt(BatchSize > 0 ? BatchSize - Total : 0)}");

        public override List<string> Ascii(string command)
        {
            Update();
            var cmd = command.Trim();
            var args = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Match m;
            if (cmd.Length == 0)
                return Reply($"{Num(Temperature, 2, 5)} {Fmt(Flow)} {Fmt(Setpoint)} {GasName} {UnitName}");
            if (Regex.IsMatch(cmd, @"^\d+$"))
            {
                Setpoint = Math.Clamp(int.Parse(cmd) / 4000.0 * FullScale, 0, FullScale);
                return Frame();
            }
            if ((m = Regex.Match(cmd, @"^W([XY])=(\d+)$")).Success)
                R[m.Groups[1].Value == "X" ? PGain : IGain] = ushort.Parse(m.Groups[2].Value);
            switch (args[0].ToUpperInvariant())
            {
                case "DV":
                    return Frame();
                case "S":
                    if (R[SetpointSource] == 0 || args.Length < 2 || !double.TryParse(args[1], System.Globalization.NumberStyles.Float, Inv, out var sp))
                        return Reply("?");
                    Setpoint = Math.Clamp(sp, 0, FullScale);
                    return Frame();
                case "V":
                    FlowTare = RawFlow;
                    return Frame();
                case "F":
                    return Reply($"FULL SCALE: {FullScale.ToString("0.000", Inv)} {UnitName}");
                case "SR":
                    if (args.Length > 1)
                        RampRate = double.Parse(args[1], Inv);
                    return Reply($"{RampRate.ToString(Inv)} {UnitName} 4");
                case "RX":
                    return Reply($"P={R[PGain]}");
                case "RY":
                    return Reply($"I={R[IGain]}");
                case "RB":
                    return Reply($"BAUD={Bauds[Math.Min((int)R[21], Bauds.Length - 1)]}");
                case "RM":
                    return Reply($"MODBUS ID={R[45]}");
                case "VE":
                    return Reply($"V{R[25] / 256}.{R[25] / 16 % 16}.{R[25] % 16}");
                case "FACTORY":
                    var ids = (R[21], R[45], R[46]);
                    Defaults();
                    (R[21], R[45], R[46]) = ids;
                    Setpoint = 0;
                    FlowTare = 0;
                    return Reply("FACTORY");
            }
            if (m.Success)
                return Reply(m.Groups[1].Value == "X" ? $"P={R[PGain]}" : $"I={R[IGain]}");
            return Reply("?");
        }

        public override ushort[] ReadRegisters(int address, int count)
        {
            Update();
            var result = new ushort[count];
            for (var i = 0; i < count; i++)
            {
                var a = address + i;
                if (a == ValveNow)
                    result[i] = (ushort)Math.Round(Valve * 100);
                else if (a == 0x1006)
                    result[i] = R[0x1001];
                else if (a >= 0x1002 && a <= 0x1009 && a != 0x1006)
                {
                    var mgPerSec = (int)Math.Round(Flow * 19.08);
                    var block = new[] { 0, 500, 0, 4500, 0, (int)Math.Round(Temperature * 100), mgPerSec >> 16, mgPerSec & 0xFFFF };
                    result[i] = (ushort)block[a - 0x1002];
                }
                else if (a == 0x9000)
                    result[i] = (ushort)Math.Clamp(RawFlow / FullScale * 64000, 0, 65535);
                else if (R.TryGetValue(a, out var v))
                    result[i] = v;
                else if (a >= 0xE000 && a < 0xF000)
                    result[i] = 0;
                else
                    return null;
            }
            return result;
        }

        public override bool WriteRegisters(int address, ushort[] values)
        {
            if (Enumerable.Range(address, values.Length).Any(a => !R.ContainsKey(a) && !(a >= 0xE000 && a < 0xF000)))
                return false;
            Update();
            for (var i = 0; i < values.Length; i++)
                R[address + i] = values[i];
            if (R[TotalizerReset] != 0)
            {
                Total = 0;
                R[TotalizerReset] = 0;
            }
            ModbusID = R[45];
            AsciiID = ((char)R[46]).ToString();
            Setpoint = Math.Min(Setpoint, FullScale);
            return true;
        }
    }
}
