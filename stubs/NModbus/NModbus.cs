// Stand-in for the NModbus library (not served by NuGet): a Modbus RTU master for functions 3 and 16 over an IStreamResource.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NModbus.IO;

namespace NModbus.IO
{
    public interface IStreamResource : IDisposable
    {
        int InfiniteTimeout { get; }
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        void DiscardInBuffer();
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }
}

namespace NModbus
{
    public class SlaveException : Exception
    {
        /// <summary>
        /// Carries only a message here; the library's SlaveException also exposes the function code
        /// and the slave's exception code as properties.
        /// </summary>
        public SlaveException(byte functionCode, byte exceptionCode)
            : base($"Slave answered function {functionCode} with exception code {exceptionCode}.")
        {
        }
    }

    public class ModbusSerialTransport
    {
        private readonly IStreamResource Resource;

        internal ModbusSerialTransport(IStreamResource resource)
        {
            Resource = resource;
        }

        /// <summary>
        /// Only the timeouts are exposed, and this master never retries a failed exchange, unlike
        /// the library's transport, which has Retries and WaitToRetryMilliseconds.
        /// </summary>
        public int ReadTimeout
        {
            get => Resource.ReadTimeout;
            set => Resource.ReadTimeout = value;
        }
        public int WriteTimeout
        {
            get => Resource.WriteTimeout;
            set => Resource.WriteTimeout = value;
        }
    }

    public interface IModbusMaster
    {
        Task<ushort[]> ReadHoldingRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        Task WriteMultipleRegistersAsync(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    public interface IModbusSerialMaster : IModbusMaster
    {
        ModbusSerialTransport Transport { get; }
    }

    public class ModbusFactory
    {
        public IModbusSerialMaster CreateRtuMaster(IStreamResource streamResource)
        {
            return new ModbusRtuMaster(streamResource);
        }
    }

    internal class ModbusRtuMaster : IModbusSerialMaster
    {
        private readonly IStreamResource Resource;
        private readonly SemaphoreSlim Lock = new SemaphoreSlim(1, 1);

        public ModbusRtuMaster(IStreamResource resource)
        {
            Resource = resource;
            Transport = new ModbusSerialTransport(resource);
        }

        public ModbusSerialTransport Transport { get; }

        /// <summary>
        /// The library rejects a count of 0 or more than 125 with an ArgumentException, but no
        /// range check is made here: a count of 200 goes to the slave, and the reply's one-byte
        /// count can never equal 400, so an IOException follows.
        /// </summary>
        public async Task<ushort[]> ReadHoldingRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] reply = await Transact(slaveAddress, 3, new byte[]
            {
                (byte)(startAddress >> 8), (byte)startAddress,
                (byte)(numberOfPoints >> 8), (byte)numberOfPoints,
            });
            if (reply[2] != numberOfPoints * 2)
                throw new IOException($"Expected {numberOfPoints * 2} data bytes, got {reply[2]}.");
            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < registers.Length; i++)
                registers[i] = (ushort)(reply[3 + 2 * i] << 8 | reply[4 + 2 * i]);
            return registers;
        }

        /// <summary>
        /// No range check on data.Length here, whereas the library accepts only 1 to 123 registers
        /// per write.
        /// </summary>
        public async Task WriteMultipleRegistersAsync(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] body = new byte[5 + data.Length * 2];
            body[0] = (byte)(startAddress >> 8);
            body[1] = (byte)startAddress;
            body[2] = (byte)(data.Length >> 8);
            body[3] = (byte)data.Length;
            body[4] = (byte)(data.Length * 2);
            for (int i = 0; i < data.Length; i++)
            {
                body[5 + 2 * i] = (byte)(data[i] >> 8);
                body[6 + 2 * i] = (byte)data[i];
            }
            await Transact(slaveAddress, 16, body);
        }

        private async Task<byte[]> Transact(byte slaveAddress, byte function, byte[] body)
        {
            await Lock.WaitAsync();
            try
            {
                return await Task.Run(() => Exchange(slaveAddress, function, body));
            }
            finally
            {
                Lock.Release();
            }
        }

        private byte[] Exchange(byte slaveAddress, byte function, byte[] body)
        {
            byte[] request = new byte[body.Length + 4];
            request[0] = slaveAddress;
            request[1] = function;
            body.CopyTo(request, 2);
            ushort crc = Crc(request, request.Length - 2);
            request[request.Length - 2] = (byte)crc;
            request[request.Length - 1] = (byte)(crc >> 8);

            Resource.DiscardInBuffer();
            Resource.Write(request, 0, request.Length);

            byte[] reply = ReadMore(Array.Empty<byte>(), 2);
            if (reply[0] != slaveAddress)
                throw new IOException($"Reply from slave {reply[0]}, expected {slaveAddress}.");
            if (reply[1] == (function | 0x80))
                reply = ReadMore(reply, 3);
            else if (reply[1] != function)
                throw new IOException($"Reply for function {reply[1]}, expected {function}.");
            else if (function == 3)
            {
                reply = ReadMore(reply, 1);
                reply = ReadMore(reply, reply[2] + 2);
            }
            else
                reply = ReadMore(reply, 6);

            ushort expected = Crc(reply, reply.Length - 2);
            if (reply[reply.Length - 2] != (byte)expected || reply[reply.Length - 1] != (byte)(expected >> 8))
                throw new IOException("Reply CRC mismatch.");
            if (reply[1] != function)
                throw new SlaveException(function, reply[2]);
            return reply;
        }

        private byte[] ReadMore(byte[] head, int count)
        {
            byte[] result = new byte[head.Length + count];
            head.CopyTo(result, 0);
            int offset = head.Length;
            while (offset < result.Length)
            {
                int read = Resource.Read(result, offset, result.Length - offset);
                if (read <= 0)
                    throw new IOException("Stream ended before the reply was complete.");
                offset += read;
            }
            return result;
        }

        private static ushort Crc(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
