// Stand-in for a gas flow instrument on a serial port (no device here): a CODA Coriolis flow controller (firmware 4.6.0) on Modbus only; registers are kept by their documented number (wire address + 1).
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceSimulator
{
    public class CodaDevice : SimDevice
    {
        const int TotalizerResetCommand = 13, TotalizerPauseCommand = 14, StartTareCommand = 15;

        readonly Dictionary<int, ushort> R = new Dictionary<int, ushort>();
        double Actual, FlowTare, Total, TotalTime;
        bool Paused;
        DateTime Last = DateTime.UtcNow;
        DateTime? TareUntil;

        public CodaDevice(int modbusID)
        {
            ModbusID = modbusID;
            var ints = new Dictionary<int, int>
            {
                [1000] = 0, [1001] = 0, [1130] = 0, [1131] = 0, [1132] = 0, [1133] = 1, [1134] = 7, [1135] = 0, [1136] = 0, [1137] = 0, [1138] = 10,
                [1141] = 0, [1142] = 0, [1143] = 0, [1144] = 0, [1150] = 4, [1151] = 6, [1152] = 0, [2053] = 0,
            };
            foreach (var kv in ints)
                R[kv.Key] = (ushort)kv.Value;
            var floats = new Dictionary<int, float>
            {
                [1012] = 0, [1015] = 0, [1018] = 0, [1106] = 100, [1110] = 0.1813f, [1112] = 1.165f, [1114] = 85837, [1118] = 85837,
                [1120] = 0.5f, [1122] = 0.1f, [1124] = 0, [1126] = 0, [1128] = 0, [1139] = 20,
            };
            foreach (var kv in floats)
                SetFloat(kv.Key, kv.Value);
            var digits = new string($"2024{modbusID % 1000:000}7".Reverse().ToArray());
            var bytes = Enumerable.Range(0, 4).Select(k => (digits[2 * k] - '0') | (digits[2 * k + 1] - '0') << 4).ToArray();
            R[1154] = (ushort)(bytes[0] | bytes[1] << 8);
            R[1153] = (ushort)(bytes[2] | bytes[3] << 8);
        }

        public override string Describe => $"CODA (Modbus {ModbusID}), firmware 4.6.0, serial K2024{ModbusID % 1000:000}7";

        public override List<string> Ascii(string command) => null;

        void SetFloat(int register, float value)
        {
            var regs = FloatRegs(value);
            R[register] = regs[0];
            R[register + 1] = regs[1];
        }

        float Float(int register) => RegsFloat(R[register], R[register + 1]);

        bool Controller => R[1133] == 1;
        double MassFullScale => Float(1106);
        double Density => Float(1112);
        double RawMassFlow => Actual * MassFullScale + 0.002 * MassFullScale;
        double MassFlow => RawMassFlow - FlowTare;
        double VolumeFlow => MassFlow / Density * 1000;
        double StdVolumeFlow => VolumeFlow * (273.15 + Float(1139)) / (273.15 + Temperature);
        /// <summary>
        /// A real Coriolis meter reports a measured temperature. This stub always reports 21.5 °C,
        /// so the standard-volume flow differs from the volume flow only by the reference
        /// temperature in register 1139.
        /// </summary>
        double Temperature => 21.5;
        double ValveFraction => R[1131] == 5 ? Float(1018) : R[1131] == 1 ? 0 : R[1131] == 2 ? 1 : Math.Clamp(Actual * 0.6 + 0.05 + Float(1126), 0, 1);

        double Target()
        {
            if (!Controller || R[1131] == 1)
                return 0;
            if (R[1131] == 2)
                return 1.1;
            if (R[1131] == 5)
                return Math.Max(0, (Float(1018) - 0.05) / 0.6);
            var fullScale = R[1132] switch { 1 => Float(1114), 2 => Float(1118), _ => MassFullScale };
            return fullScale > 0 ? Float(1012) / fullScale : 0;
        }

        void Update()
        {
            var now = DateTime.UtcNow;
            var dt = (now - Last).TotalSeconds;
            Last = now;
            var factor = Math.Clamp(Float(1110), 0.001, 1);
            if (R[1131] != 3)
                Actual += (Target() - Actual) * (1 - Math.Pow(1 - factor, dt * 50));
            if (TareUntil.HasValue && now >= TareUntil.Value)
            {
                FlowTare = RawMassFlow;
                TareUntil = null;
            }
            if (!Paused)
            {
                Total += (R[1137] == 0 ? MassFlow : R[1137] == 1 ? VolumeFlow : StdVolumeFlow) * dt / 3600;
                TotalTime += dt;
            }
            R[1201] = (ushort)(TareUntil.HasValue ? 1 : 0);
            R[1202] = 0;
            var live = new[] { Density, Temperature, VolumeFlow, MassFlow, Total, Float(1012), TotalTime };
            for (var i = 0; i < live.Length; i++)
                SetFloat(1203 + 2 * i, (float)live[i]);
            SetFloat(1219, (float)ValveFraction);
            SetFloat(1229, (float)StdVolumeFlow);
        }

        public override ushort[] ReadRegisters(int address, int count)
        {
            Update();
            var registers = Enumerable.Range(address + 1, count).ToArray();
            return registers.All(R.ContainsKey) ? registers.Select(r => R[r]).ToArray() : null;
        }

        public override bool WriteRegisters(int address, ushort[] values)
        {
            var first = address + 1;
            if (Enumerable.Range(first, values.Length).Any(r => !R.ContainsKey(r) || r >= 1201 && r <= 1230))
                return false;
            Update();
            for (var i = 0; i < values.Length; i++)
                R[first + i] = values[i];
            if (first == 1000 && values.Length == 2)
                Special(values[0], values[1]);
            return true;
        }

        void Special(int command, int argument)
        {
            switch (command)
            {
                case 11: R[1132] = (ushort)argument; break;
                case 16: R[1131] = (ushort)argument; break;
                case 18: R[1130] = (ushort)argument; break;
                case TotalizerResetCommand: Total = 0; TotalTime = 0; break;
                case TotalizerPauseCommand: Paused = argument == 0; break;
                case StartTareCommand: TareUntil = argument == 1 ? DateTime.UtcNow.AddSeconds(2) : null; break;
                case 0x7FFF: ModbusID = argument; break;
                case 0x8000: Console.WriteLine($"CODA {ModbusID}: baud index {argument}"); break;
            }
        }
    }
}
