// Stand-in for a gas flow instrument on a serial port (no device here): one process serves several simulated Cyvira, BASIS and CODA devices on one end of a pseudo-terminal pair, answering CR-terminated ASCII lines and Modbus RTU frames (functions 3 and 16).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace DeviceSimulator
{
    public abstract class SimDevice
    {
        public string AsciiID;
        public int ModbusID = -1;

        public abstract string Describe { get; }

        public abstract List<string> Ascii(string command);

        public abstract ushort[] ReadRegisters(int address, int count);

        public abstract bool WriteRegisters(int address, ushort[] values);

        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Num(double value, int decimals, int width)
        {
            return (value < 0 ? "-" : "+") + Math.Abs(value).ToString("F" + decimals, Inv).PadLeft(width, '0');
        }

        public static ushort[] FloatRegs(float value)
        {
            var bits = BitConverter.SingleToInt32Bits(value);
            return new[] { (ushort)(bits >> 16), (ushort)bits };
        }

        public static float RegsFloat(ushort high, ushort low)
        {
            return BitConverter.Int32BitsToSingle((high << 16) | low);
        }
    }

    public static class Program
    {
        static readonly List<SimDevice> Devices = new List<SimDevice>();
        static Stream Port;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: DeviceSimulator <port path> <spec>...");
                Console.Error.WriteLine("  spec: <LETTER>:cyvira[:<modbus id>[:<firmware>]]   Cyvira device, ASCII ID LETTER, Modbus slave = modbus id (default: character code of LETTER), firmware (default 10v13.0-R23)");
                Console.Error.WriteLine("        <n>:basis[:<LETTER>]           BASIS device, Modbus slave n, ASCII ID LETTER (default: 'a' + n - 1)");
                Console.Error.WriteLine("        <n>:coda                       CODA device, Modbus slave n");
                Console.Error.WriteLine("  e.g.  DeviceSimulator /tmp/ttyFV0s A:cyvira B:cyvira 1:basis 5:coda");
                return 1;
            }
            foreach (var spec in args.Skip(1))
            {
                var parts = spec.Split(':');
                var kind = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
                SimDevice device = kind switch
                {
                    "cyvira" => new CyviraDevice(parts[0], parts.Length > 2 ? int.Parse(parts[2]) : parts[0][0]) { Version = parts.Length > 3 ? parts[3] : "10v13.0-R23" },
                    "basis" => new BasisDevice(int.Parse(parts[0]), parts.Length > 2 ? parts[2] : ((char)('a' + int.Parse(parts[0]) - 1)).ToString()),
                    "coda" => new CodaDevice(int.Parse(parts[0])),
                    _ => throw new ArgumentException($"Bad device spec '{spec}'."),
                };
                Devices.Add(device);
                Console.WriteLine($"device {device.Describe}");
            }

            Port = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Console.WriteLine($"listening on {args[0]}");
            var pending = new List<byte>();
            var chunk = new byte[4096];
            var last = DateTime.UtcNow;
            while (true)
            {
                int n;
                try { n = Port.Read(chunk, 0, chunk.Length); }
                catch (IOException) { n = 0; }
                if (n <= 0)
                {
                    Thread.Sleep(20);
                    continue;
                }
                var now = DateTime.UtcNow;
                // Leftover bytes are dropped only after more than 200 ms of silence, much longer
                // than the 3.5-character gap that ends a frame in Modbus RTU, so bytes arriving
                // sooner are joined to earlier leftovers.
                if ((now - last).TotalMilliseconds > 200)
                    pending.Clear();
                last = now;
                pending.AddRange(chunk.Take(n));
                Process(pending);
            }
        }

        static void Process(List<byte> buffer)
        {
            while (buffer.Count > 0)
            {
                // Only functions 3 and 16 are recognised as Modbus; a frame with any other
                // function code is parsed as text, so no illegal-function exception (code 1) comes
                // back as it would from a Modbus slave.
                if (buffer.Count >= 2 && (buffer[1] == 3 || buffer[1] == 16))
                {
                    var length = buffer[1] == 3 ? 8 : buffer.Count >= 7 ? 9 + buffer[6] : int.MaxValue;
                    if (buffer.Count < length)
                        return;
                    var frame = buffer.Take(length).ToArray();
                    if (Crc(frame, length - 2) == (frame[length - 2] | frame[length - 1] << 8))
                    {
                        buffer.RemoveRange(0, length);
                        Modbus(frame);
                        continue;
                    }
                }
                var end = buffer.IndexOf(13);
                if (end < 0)
                    return;
                var line = Encoding.ASCII.GetString(buffer.Take(end).ToArray()).Trim('\n', '\0');
                buffer.RemoveRange(0, end + 1);
                if (line.Length > 0)
                    Line(line);
            }
        }

        static void Line(string line)
        {
            Console.WriteLine($"<< {line}");
            var device = line.StartsWith("*")
                ? Devices.OfType<CyviraDevice>().FirstOrDefault()
                : Devices.FirstOrDefault(d => d.AsciiID != null && line.StartsWith(d.AsciiID, StringComparison.Ordinal));
            if (device == null)
                return;
            List<string> reply;
            try
            {
                reply = line.StartsWith("*") ? ((CyviraDevice)device).Broadcast(line.Substring(1)) : device.Ascii(line.Substring(device.AsciiID.Length));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"!! {ex.Message}");
                reply = new List<string> { device.AsciiID + " ?" };
            }
            if (reply == null)
                return;
            foreach (var r in reply)
                Console.WriteLine($">> {r}");
            Send(Encoding.ASCII.GetBytes(string.Concat(reply.Select(r => r + "\r"))));
        }

        static void Modbus(byte[] frame)
        {
            var slave = frame[0];
            var function = frame[1];
            var address = frame[2] << 8 | frame[3];
            var count = frame[4] << 8 | frame[5];
            var device = Devices.FirstOrDefault(d => d.ModbusID == slave);
            Console.WriteLine($"<< modbus slave {slave} fc {function} addr {address} count {count}");
            if (device == null)
                return;
            var reply = new List<byte> { slave, function };
            if (function == 3)
            {
                // A read count outside 1 to 125 gets exception code 2 here, where the Modbus
                // standard answers a bad quantity with code 3; code 2 is also sent when the device
                // returns null.
                var values = count >= 1 && count <= 125 ? device.ReadRegisters(address, count) : null;
                if (values != null)
                {
                    reply.Add((byte)(count * 2));
                    foreach (var v in values)
                        reply.AddRange(new[] { (byte)(v >> 8), (byte)v });
                }
                else
                    reply = new List<byte> { slave, (byte)(function | 0x80), 2 };
            }
            else
            {
                var values = Enumerable.Range(0, count).Select(i => (ushort)(frame[7 + 2 * i] << 8 | frame[8 + 2 * i])).ToArray();
                // A byte count that does not match the register count also gets code 2 rather than
                // the standard's code 3, and no upper bound of 123 registers is checked.
                if (frame[6] == count * 2 && device.WriteRegisters(address, values))
                    reply.AddRange(frame.Skip(2).Take(4));
                else
                    reply = new List<byte> { slave, (byte)(function | 0x80), 2 };
            }
            var crc = Crc(reply.ToArray(), reply.Count);
            reply.Add((byte)crc);
            reply.Add((byte)(crc >> 8));
            Console.WriteLine(reply[1] > 0x80 ? $">> modbus exception {reply[2]}" : $">> modbus ok ({reply.Count} bytes)");
            Send(reply.ToArray());
        }

        static void Send(byte[] bytes)
        {
            Port.Write(bytes, 0, bytes.Length);
            Port.Flush();
        }

        static int Crc(byte[] data, int length)
        {
            var crc = 0xFFFF;
            for (var i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (var b = 0; b < 8; b++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }
    }
}
