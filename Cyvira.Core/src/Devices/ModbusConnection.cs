/*
 * Drives a serial Modbus RTU master and line-based ASCII exchanges over one SerialPort. The
 * settings live in signals, so both the current values and their changes can be observed. The
 * constructor builds the port and an NModbus RTU master on an adapter, but it does not open the
 * port. EnsureOpenCore opens it lazily at the start of each operation. Register reads and writes
 * each run inside Queue.Run so bus access is serialized, and they convert between 16-bit registers
 * and strings, floats and integers, mostly with the high word at the lower address. Failures are
 * published on OnError, and then either rethrown or turned into a default result.
 */
using Cyvira.Core.Timing;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Ports;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Cyvira.Core.Commands;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using NModbus;
using Unit = System.ValueTuple;

namespace Cyvira.Core.Devices
{
    public class ModbusConnection : BufferedConnection
    {
        #region Fields - Public
        /// <summary>
        /// Backing subject for OnError, and the only place failures from every operation below are
        /// published.
        /// </summary>
        private readonly Subject<Exception> _OnError = new();
        public Option<bool> CompatibleBaudsOnly = false;
        #endregion
        #region Fields - Private
        /// <summary>
        /// Each signal holds the current setting and exposes its changes through Values; Update
        /// writes to them after applying the same value to the port.
        /// </summary>
        private readonly Signal<string> _NewLine;
        private readonly Signal<TimeSpan> _Timeout;
        private readonly Signal<string> _COMPort;
        private readonly Signal<int> _BaudRate;
        private readonly Signal<double> _StopBits;

        /// <summary>
        /// The single SerialPort for the life of the connection; Update reconfigures it in place
        /// rather than replacing it.
        /// </summary>
        private readonly SerialPort Port;
        /// <summary>
        /// Adapter, Master and Factory are rebuilt together by CreateMasterFromPort, so they always
        /// wrap the current Port.
        /// </summary>
        private ComboSerialPortAdapter Adapter;
        private IModbusSerialMaster Master;
        private ModbusFactory Factory;
        #endregion
        #region Properties - Public
        /// <summary>
        /// A fresh snapshot of the serial port names the system reports at the moment of the call.
        /// </summary>
        public static ImmutableList<string> Ports => SerialPort.GetPortNames().ToImmutableList();
        /// <summary>
        /// Merges the observable settings into one change set; stop bits are not part of it.
        /// </summary>
        public override Changes Changes => new Changes()
                                            .With(NewLineChanges)
                                            .With(TimeoutChanges)
                                            .With(COMPortChanges)
                                            .With(BaudRateChanges);
        /// <summary>
        /// For example, port COM3 at 9600 baud gives "COM3 - 9600".
        /// </summary>
        public override string Name => $"{COMPort} - {BaudRate}";
        public override string NewLine => _NewLine.Value;
        public IObservable<string> NewLineChanges => _NewLine.Values;
        public override TimeSpan Timeout => _Timeout.Value;
        public IObservable<TimeSpan> TimeoutChanges => _Timeout.Values;
        public string COMPort => _COMPort.Value;
        public IObservable<string> COMPortChanges => _COMPort.Values;
        public int BaudRate => _BaudRate.Value;
        public IObservable<int> BaudRateChanges => _BaudRate.Values;
        public double StopBits => _StopBits.Value;
        public IObservable<double> StopBitsChanges => _StopBits.Values;
        /// <summary>
        /// Error events are generated both in and out of request/response flows.
        /// Errors that occur in those flows are captured internally and will generate transaction failures in addition to this event.
        /// Errors that occur outside of request/response flows are not captured in and are only surfaced by this event.
        /// </summary>
        public IObservable<Exception> OnError => _OnError.AsObservable();
        /// <summary>
        /// Identifies the connection by port and baud rate alone, so two instances with equal
        /// values compare equal through this tuple.
        /// </summary>
        public override object Structure => (COMPort, BaudRate);
        #endregion
        #region Properties - Protected
        /// <summary>
        /// Starts equal to Timeout and is changed both by Update and by OverrideTimeout.
        /// </summary>
        protected override TimeSpan TimeoutWithOverride { get; set; }
        #endregion
        #region Constructors
        /// <summary>
        /// An omitted newline or timeout falls back to the base defaults, and omitted stop bits
        /// become one.
        /// </summary>
        public ModbusConnection(string comPort, int baudRate, Option<string> newLine = default, Option<TimeSpan> timeout = default, Option<double> stopBits = default)
        {
            _COMPort = comPort.Signal();
            _BaudRate = baudRate.Signal();
            _NewLine = newLine.Or(() => DefaultNewLine).Signal();
            _Timeout = timeout.Or(() => DefaultTimeout).Signal();
            _StopBits = stopBits.Or(() => 1D).Signal();

            // The port is framed 8N with no handshake, and the timeouts are given as whole
            // milliseconds; a 1.5 s timeout becomes 1500.
            Port = new SerialPort()
            {
                PortName = COMPort,
                BaudRate = BaudRate,
                NewLine = NewLine,
                ReadTimeout = (int)Timeout.TotalMilliseconds,
                WriteTimeout = (int)Timeout.TotalMilliseconds,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = GetStopBits(StopBits),
                Handshake = Handshake.None,
                ReceivedBytesThreshold = 1,
                DtrEnable = false,
                RtsEnable = false,
            };

            TimeoutWithOverride = Timeout;

            // The master talks RTU through the adapter, so Modbus frames and
            // ReadExisting/WriteLine share the same port.
            Factory = new ModbusFactory();
            Adapter = new ComboSerialPortAdapter(Port);
            Master = Factory.CreateRtuMaster(Adapter);
        }
        /// <summary>
        /// Uses exact comparisons, so only 2, 1.5 and 0 pick a special value; any other number,
        /// such as 3, maps to One.
        /// </summary>
        private StopBits GetStopBits(double value)
        {
            return
                value == 2 ? System.IO.Ports.StopBits.Two :
                value == 1.5 ? System.IO.Ports.StopBits.OnePointFive :
                value == 0 ? System.IO.Ports.StopBits.None :
                System.IO.Ports.StopBits.One;
        }
        /// <summary>
        /// Replaces the factory, adapter and master so the Modbus stack matches the port's current
        /// settings.
        /// </summary>
        private void CreateMasterFromPort()
        {
            Factory = new ModbusFactory();
            Adapter = new ComboSerialPortAdapter(Port);
            Master = Factory.CreateRtuMaster(Adapter);
        }
        #endregion
        #region Methods - Public
        /// <summary>
        /// Overrides the base signature and forwards to the full overload, leaving port name and
        /// baud rate unchanged.
        /// </summary>
        public override Task Update(Option<string> newLine = default, Option<TimeSpan> timeout = default)
        {
            return Update(newLine, timeout, default(Option<string>), default(Option<int>));
        }
        /// <summary>
        /// Runs on the queue so a reconfiguration never interleaves with an in-flight request.
        /// </summary>
        public async Task Update(Option<string> newLine = default, Option<TimeSpan> timeout = default, Option<string> comPort = default, Option<int> baudRate = default)
        {
            await Queue.Run(async () =>
            {
                // The port is closed first because SerialPort does not allow its name to change
                // while it is open.
                if (Port.IsOpen) Port.Close();

                newLine.IfSome(x => { Port.NewLine = x; _NewLine.Value = x; });
                // The timeout is pushed to every layer (port, adapter and master transport), and
                // the override is reset to it.
                timeout.IfSome(x => { 
                    Port.ReadTimeout = (int)x.TotalMilliseconds;
                    Port.WriteTimeout = (int)x.TotalMilliseconds;
                    Adapter.ReadTimeout = (int)x.TotalMilliseconds;
                    Adapter.WriteTimeout = (int)x.TotalMilliseconds;
                    Master.Transport.ReadTimeout = (int)x.TotalMilliseconds;
                    Master.Transport.WriteTimeout = (int)x.TotalMilliseconds;
                    _Timeout.Value = x;
                    TimeoutWithOverride = x; 
                });
                comPort.IfSome(x => { Port.PortName = x; _COMPort.Value = x; });
                baudRate.IfSome(x => { Port.BaudRate = x; _BaudRate.Value = x; });
                // The master is rebuilt after every change, even when every option is None.
                CreateMasterFromPort();

                // Reopens the port with the new settings, including the flush sequence, before the
                // next queued operation runs.
                await EnsureOpenCore();
            });
        }
        /// <summary>
        /// Reads the port state directly, without going through the queue.
        /// </summary>
        public bool IsPortOpen()
        {
            return Port.IsOpen;
        }
        #endregion
        #region Methods - Protected

        /// <summary>
        /// Does nothing if the port is already open, so every operation can call it first.
        /// </summary>
        protected override async Task EnsureOpenCore()
        {
            if (!Port.IsOpen)
            {
                try
                {
                    // After opening, the buffers are cleared, three newlines are written, the code
                    // waits 100 ms and clears again, so any partial line left on the bus is
                    // terminated and its echo discarded before real traffic.
                    Port.Open();
                    ClearBuffers();
                    await Task.Run(() => Port.Write(Port.NewLine.Repeat(3))); //flush - note sometimes this blocks after excessive writes then succeeds on subsequent request after the buffer clears
                    await Task.Delay(100); //just cool off the bus briefly
                    ClearBuffers();
                }
                catch (Exception ex)
                {
                    // An open or flush failure is published and then rethrown, so the calling
                    // operation fails as well.
                    _OnError.OnNext(ex);
                    throw;
                }
            }
        }
        /// <summary>
        /// Applies a temporary timeout to all three layers; it does not touch the Timeout signal,
        /// so the configured value stays observable.
        /// </summary>
        protected override void OverrideTimeout(TimeSpan timeout)
        {
            Port.ReadTimeout = (int)timeout.TotalMilliseconds;
            Port.WriteTimeout = (int)timeout.TotalMilliseconds;
            Adapter.ReadTimeout = (int)timeout.TotalMilliseconds;
            Adapter.WriteTimeout = (int)timeout.TotalMilliseconds;
            Master.Transport.ReadTimeout = (int)timeout.TotalMilliseconds;
            Master.Transport.WriteTimeout = (int)timeout.TotalMilliseconds;
            TimeoutWithOverride = timeout;
        }
        /// <summary>
        /// Runs the write on the thread pool because SerialPort.WriteLine blocks until the write
        /// finishes or times out.
        /// </summary>
        protected override Task WriteLineCore(string line)
        {
            return Task.Run(() =>
            {
                // Clearing before the write drops stale input, so the reply read afterwards starts
                // with fresh bytes.
                ClearBuffers();
                try
                {
                    Port.WriteLine(line);
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    throw;
                }
            });
        }
        /// <summary>
        /// Returns whatever the port has buffered without waiting for a full line.
        /// </summary>
        protected override string ReadCurrent()
        {
            try
            {
                return Port.ReadExisting();
            }
            catch(Exception ex)
            {
                //the _OnError subject is normally internal to the api but there are always uncaught exceptions so they should be exposed at this level (throwing whatever comes down would throw unhandled exception)
                _OnError.OnNext(ex);
                // A read failure is reported on OnError and returned as an empty string instead of
                // being thrown.
                return string.Empty;
            }
        }
        /// <summary>
        /// Closing an already closed port is a no-op; a failure while closing is published and
        /// swallowed.
        /// </summary>
        protected override Task CloseCore()
        {
            return TaskUtil.From(() => { 
                if (!Port.IsOpen) return;
                try
                {
                    Port.Close();
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                }
            });
        }

        /// <summary>
        /// Discards unread input and unsent output in the driver buffers.
        /// </summary>
        private void ClearBuffers()
        {
            Port.DiscardInBuffer();
            Port.DiscardOutBuffer();
        }
        #endregion
        #region Methods - Public Modbus

        /// <summary>
        /// Differentiates between Basis, CODA, and Cyvira devices at the given ID.
        /// Numeric IDs are probed with Modbus holding register reads; any other ID is probed with ASCII requests.
        /// Errors are surfaced through OnError and yield Unknown.
        /// </summary>
        public async Task<DeviceType> GetType(string deviceID, TimeSpan timeout)
        {
            // Only IDs that parse as integers take the Modbus path; an ID of 300 parses, but
            // byte.Parse then overflows, and the general catch turns that into Unknown.
            if (int.TryParse(deviceID, out int id))
            {
                return await Queue.Run(async () =>
                {
                //check for basis
                try
                {
                    await EnsureOpenCore();
                    // A normal reply from register 0x8000 identifies BASIS; a Modbus exception
                    // reply moves on to the second probe.
                    await Master.ReadHoldingRegistersAsync(byte.Parse(deviceID), 0x8000, 1);
                    return DeviceType.BASIS;
                }
                catch (SlaveException)
                {
                    try
                    {
                        // This probe runs inside the catch block, so its exceptions are handled here.
                        // Any other exception is published and yields Unknown.
                        await Master.ReadHoldingRegistersAsync(byte.Parse(deviceID), 0x0015, 1);
                        return DeviceType.Cyvira; //Cyvira's Modbus address of 21 should exist
                    }
                    catch (SlaveException)
                    {
                        return DeviceType.CODA; //cyvira is not here(or is busy) but coda is
                    }
                    catch (Exception ex)
                    {
                        _OnError.OnNext(ex);
                        return DeviceType.Unknown;
                    }
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    return DeviceType.Unknown;
                }
                });
            }
            else
            {
                try
                {
                    // In the ASCII path, the response is a string returned by the base Transact,
                    // using the caller's timeout as an override.
                    string response = await Transact($"\r{deviceID}R1\r", new TransactSettings(overrideTimeout: timeout)); //transmit id (change) request
                    if (!string.IsNullOrEmpty(response))
                    {
                        if (response.ContainsCaseless("INVALID") || response.Contains('?')) //Cyvira Basis ASCII does not prefix its id change requests symmetric to Cyvira but can be differentiated by observing a different error message (not in Type) - prompt for verify
                        {
                            try
                            {
                                response = await Transact($"\r{deviceID}RV\r", new TransactSettings(overrideTimeout: timeout)); //check if it exists in generic verbose mode to admit rare protocol difference of device package version without checking device individually
                                if (response.ContainsCaseless("INVALID") || response.Contains('?'))
                                {
                                    response = await Transact($"\r{deviceID}VE\r", new TransactSettings(overrideTimeout: timeout)); //check for Cyvira Basis in verbose mode
                                }
                                return response.Contains('?') ? DeviceType.Unknown : DeviceType.BASIS; //a reply without '?' is taken as basis
                            }
                            catch (SlaveException)
                            {
                                return DeviceType.CODA;
                            }
                        }
                        else if (response.ContainsCaseless("="))
                        {
                            // A non-empty reply with neither an error marker nor '=' matches no
                            // branch and falls through to the final Unknown.
                            return DeviceType.Cyvira; //Cyvira's ascii ID change reply is an assignment expression involving '='
                        }
                    }
                    else
                    {
                        // An empty or null reply means nothing answered at this ID.
                        return DeviceType.Unknown;
                    }
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                }
            }
            // This is reached after a published exception or an unrecognized reply.
            return DeviceType.Unknown;
        }
        /// <summary>
        /// Probes a single register and turns any failure, including a Modbus exception reply or a
        /// timeout, into false.
        /// </summary>
        public async Task<bool> Exists(byte slaveAddress, ushort registerAddress)
        {
            try
            {
                // Read itself publishes and rethrows a failure, which is then published again here
                // before false is returned.
                await Read(slaveAddress, registerAddress, 1);
                return true;
            }
            catch (Exception ex)
            {
                _OnError.OnNext(ex);
            }
            return false;
        }
        /// <summary>
        /// Read 16 bit unsigned big endian holding registers.
        /// </summary>
        public async Task<ushort[]> Read(byte slaveAddress, ushort startAddress, ushort numOfPoints)
        {
            // The shared pattern for every register operation below: queue, ensure the port is
            // open, clear buffers, issue the request, then publish and rethrow on failure.
            return await Queue.Run(async () =>
            {
                try
                {
                    await EnsureOpenCore();
                    ClearBuffers();
                    return await Master.ReadHoldingRegistersAsync(slaveAddress, startAddress, numOfPoints);
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    throw;
                }
            });
        }
        /// <summary>
        /// Each register carries two ASCII characters, high byte first; unlike Read, the buffers
        /// are not cleared before the request.
        /// </summary>
        public async Task<string> ReadString(byte slaveAddress, ushort startAddress, ushort numOfPoints = 1, bool trimWhitespace = true)
        {
            return await Queue.Run(async () =>
            {
                try
                {
                    await EnsureOpenCore();
                    ushort[] buffer = await Master.ReadHoldingRegistersAsync(slaveAddress, startAddress, numOfPoints);
                    string result = "";
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        byte[] bytes = new byte[2];
                        // On a little-endian host the copy puts the low byte first, and the
                        // reverse moves the high byte to the front; register 0x4142 becomes "AB".
                        Buffer.BlockCopy(new ushort[] { buffer[i] }, 0, bytes, 0, 2);
                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(bytes);
                        // NULs are trimmed from each register separately, so padding inside or at
                        // the end of the block is dropped.
                        result += System.Text.Encoding.ASCII.GetString(bytes).Trim('\0');
                    }
                    return trimWhitespace ? result.Trim() : result;
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    // A failure yields an empty string rather than an exception, so callers cannot
                    // tell an empty register block from an error.
                    return string.Empty;
                }
            });
        }
        /// <summary>
        /// Decodes a 32-bit float whose high word is at startAddress.
        /// </summary>
        public async Task<float> ReadFloat(byte slaveAddress, ushort startAddress)
        {
            return await Queue.Run(async () =>
            {
                try
                {
                    await EnsureOpenCore();
                    ClearBuffers();
                    ushort[] buffer = await Master.ReadHoldingRegistersAsync(slaveAddress, startAddress, 2);
                    // Trace for 1.0f: registers [0x3F80, 0x0000] reverse to [0x0000, 0x3F80],
                    // giving the bytes 00 00 80 3F, which read little-endian as 0x3F800000 = 1.0.
                    if (BitConverter.IsLittleEndian) Array.Reverse(buffer);
                    byte[] high = BitConverter.GetBytes(buffer[0]);
                    byte[] low = BitConverter.GetBytes(buffer[1]);
                    byte[] data = new byte[high.Length + low.Length];
                    Buffer.BlockCopy(high, 0, data, 0, high.Length);
                    Buffer.BlockCopy(low, 0, data, high.Length, low.Length);
                    return BitConverter.ToSingle(data);
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    throw;
                }
            });
        }
        /// <summary>
        /// numOfRegisters counts 16-bit registers, so two registers make each float, and results
        /// gets one entry per pair.
        /// </summary>
        public async Task<ImmutableArray<float>> ReadFloats(byte slaveAddress, ushort startAddress, ushort numOfRegisters)
        {
            return await Queue.Run(async () =>
            {
                try
                {
                    await EnsureOpenCore();
                    ClearBuffers();
                    ushort[] buffer = await Master.ReadHoldingRegistersAsync(slaveAddress, startAddress, numOfRegisters);
                    // The whole buffer is reversed once, and the loop then decodes adjacent pairs
                    // of the reversed array in the same way as ReadFloat.
                    if (BitConverter.IsLittleEndian) Array.Reverse(buffer);
                    List<float> results = new List<float>(buffer.Length / 2);
                    int Ptr = 0;
                    for (int i = 0; i < buffer.Length; i += 2)
                    {
                        byte[] high = BitConverter.GetBytes(buffer[i]);
                        byte[] low = BitConverter.GetBytes(buffer[i + 1]);
                        byte[] data = new byte[high.Length + low.Length];
                        Buffer.BlockCopy(high, 0, data, 0, high.Length);
                        Buffer.BlockCopy(low, 0, data, high.Length, low.Length);
                        var result = BitConverter.ToSingle(data);
                        results.Insert(Ptr, result); //ensure results are in slave address order
                        Ptr++;
                    }
                    return results.ToImmutableArray();
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    throw;
                }
            });
        }
        /// <summary>
        /// Reads a single register and reinterprets its 16 bits as a two's-complement value.
        /// </summary>
        public async Task<int> ReadInteger(byte slaveAddress, ushort startAddress)
        {
            return await Queue.Run(async () =>
            {
                try
                {
                    await EnsureOpenCore();
                    ClearBuffers();
                    var result = await Master.ReadHoldingRegistersAsync(slaveAddress, startAddress, 1);
                    var bytes = BitConverter.GetBytes(result[0]); //16 bit little endian
                    // For example, 0xFFFF gives -1, 0x8000 gives -32768 and 0x7FFF gives 32767,
                    // all widened to int.
                    return BitConverter.ToInt16(bytes); //read 16 bit unsigned register as signed integer
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    throw;
                }
            });
        }
        /// <summary>
        /// The register value is returned unchanged, widened to uint, in the range 0 to 65535.
        /// </summary>
        public async Task<uint> ReadIntegerUnsigned(byte slaveAddress, ushort startAddress)
        {
            return await Queue.Run(async () =>
            {
                try
                {
                    await EnsureOpenCore();
                    ClearBuffers();
                    var result = await Master.ReadHoldingRegistersAsync(slaveAddress, startAddress, 1);
                    var bytes = BitConverter.GetBytes(result[0]); //16 bit little endian
                    return BitConverter.ToUInt16(bytes); //read 16 bit unsigned register as unsigned integer
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    throw;
                }
            });
        }
        /// <summary>
        /// Combines two registers into an Int32, with the register at startAddress as the high
        /// word.
        /// </summary>
        public async Task<int> ReadInteger32Signed(byte slaveAddress, ushort startAddress)
        {
            return await Queue.Run(async () =>
            {
                try
                {
                    await EnsureOpenCore();
                    ClearBuffers();
                    ushort[] buffer = await Master.ReadHoldingRegistersAsync(slaveAddress, startAddress, 2);
                    // Trace: registers [0x0001, 0x0002] reverse to [0x0002, 0x0001], and the bytes
                    // 02 00 01 00 read little-endian as 0x00010002 = 65538.
                    if (BitConverter.IsLittleEndian) Array.Reverse(buffer);
                    byte[] data = new byte[buffer.Length * 2];
                    Buffer.BlockCopy(buffer, 0, data, 0, buffer.Length * 2);
                    return BitConverter.ToInt32(data);
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    throw;
                }
            });
        }
        /// <summary>
        /// Same word order as ReadInteger32Signed, read as unsigned, so [0xFFFF, 0xFFFF] gives
        /// 4294967295 instead of -1.
        /// </summary>
        public async Task<uint> ReadInteger32Unsigned(byte slaveAddress, ushort startAddress)
        {
            return await Queue.Run(async () =>
            {
                try
                {
                    await EnsureOpenCore();
                    ClearBuffers();
                    ushort[] buffer = await Master.ReadHoldingRegistersAsync(slaveAddress, startAddress, 2);
                    if (BitConverter.IsLittleEndian) Array.Reverse(buffer);
                    byte[] data = new byte[buffer.Length * 2];
                    Buffer.BlockCopy(buffer, 0, data, 0, buffer.Length * 2);
                    return BitConverter.ToUInt32(data);
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    throw;
                }
            });
        }
        /// <summary>
        /// Returns two base-2 strings without leading zeros; a register value of 5 gives "101".
        /// </summary>
        public async Task<string[]> ReadBinary(byte slaveAddress, ushort startAddress)
        {
            return await Queue.Run(async () =>
            {
                try
                {
                    await EnsureOpenCore();
                    ClearBuffers();
                    var buffer = await Master.ReadHoldingRegistersAsync(slaveAddress, startAddress, 2);
                    if (BitConverter.IsLittleEndian) Array.Reverse(buffer);
                    // Because of the reverse, on a little-endian host result comes from the
                    // register at startAddress + 1 and result2 from the one at startAddress.
                    string result = Convert.ToString(buffer[0], 2);
                    string result2 = Convert.ToString(buffer[1], 2);

                    return new string[] { result, result2 };
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    throw;
                }
            });
        }
        /// <summary>
        /// Writes the caller's registers unchanged in a single write-multiple request.
        /// </summary>
        public async Task Write(byte slaveAddress, ushort startAddress, ushort[] values)
        {
            await Queue.Run(async () =>
            {
                try
                {
                    await EnsureOpenCore();
                    ClearBuffers();
                    await Master.WriteMultipleRegistersAsync(slaveAddress, startAddress, values); 
                }
                catch(Exception ex)
                {
                    _OnError.OnNext(ex);
                    throw;
                }
            });
        }
        /// <summary>
        /// span is the number of registers, so the block holds span * 2 ASCII bytes.
        /// </summary>
        public async Task WriteString(byte slaveAddress, ushort startAddress, ushort span, string value)
        {
            await Queue.Run(async () =>
            {
                var count = span * 2;
                // At most count - 1 characters are accepted, which leaves room for at least one
                // NUL; span 4 allows 7. This check sits outside the try, so the exception is not
                // published on OnError.
                if(value.Length > count - 1) throw new Exception("String length exceeds available registers");

                try
                {
                    await EnsureOpenCore();

                    value += "\0".Repeat(count - value.Length); //build a string of null terminators to append in case device doesn't NULL terminate and residual characters would be left in registers which haven't been consumed by EoL normally
                    // ASCII encoding gives one byte per character, so the padded value of count
                    // characters yields count bytes, which is exactly span registers.
                    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(value); //break into bytes
                    ushort[] convertedBytes = new ushort[bytes.Length / 2];
                    // On a little-endian host this copy puts the first character of each pair in
                    // the low byte of the register, so each register is swapped to put it in the
                    // high byte, which ReadString reads first.
                    Buffer.BlockCopy(bytes, 0, convertedBytes, 0, bytes.Length);
                    if (BitConverter.IsLittleEndian)
                        for (int i = 0; i < convertedBytes.Length; i++) convertedBytes[i] = BinaryPrimitives.ReverseEndianness(convertedBytes[i]);

                    await Master.WriteMultipleRegistersAsync(slaveAddress, startAddress, convertedBytes); //write null terminated ascii block
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    throw;
                }
            });
        }
        /// <summary>
        /// Writes a float as two registers with the high word first, mirroring ReadFloat.
        /// </summary>
        public async Task WriteFloat(byte slaveAddress, ushort startAddress, float value)
        {
            await Queue.Run(async () =>
            {
                try
                {
                    await EnsureOpenCore();
                    ClearBuffers();
                    var result = new ushort[2];
                    Buffer.BlockCopy(new float[] { value }, 0, result, 0, 4); //six of one half dozen of the other
                    // For 1.0f on a little-endian host the copy gives [0x0000, 0x3F80], and the
                    // reverse sends [0x3F80, 0x0000].
                    if (BitConverter.IsLittleEndian) Array.Reverse(result);
                    await Master.WriteMultipleRegistersAsync(slaveAddress, startAddress, result);
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    throw;
                }
            });
        }
        /// <summary>
        /// Skips the word swap, so on a little-endian host the low word goes to startAddress; 1.0f
        /// is sent as [0x0000, 0x3F80].
        /// </summary>
        public async Task WriteFloatNoReverse(byte slaveAddress, ushort startAddress, float value)
        {
            await Queue.Run(async () =>
            {
                try
                {
                    await EnsureOpenCore();
                    ClearBuffers();
                    var result = new ushort[2];
                    var converted2 = BitConverter.GetBytes(value);
                    Buffer.BlockCopy(converted2, 0, result, 0, 4);
                    await Master.WriteMultipleRegistersAsync(slaveAddress, startAddress, result);
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    throw;
                }
            });
        }
        /// <summary>
        /// Splits the value into two 16-bit halves and sends the high half first, the same order
        /// that ReadInteger32Unsigned decodes.
        /// </summary>
        public async Task WriteInteger32Unsigned(byte slaveAddress, ushort startAddress, uint value)
        {
            await Queue.Run(async () =>
            {
                try
                {
                    await EnsureOpenCore();
                    ClearBuffers();
                    var converted = BitConverter.ToUInt16(BitConverter.GetBytes(value), 0); //convert low half of integer32 into ushort
                    var converted2 = BitConverter.ToUInt16(BitConverter.GetBytes(value), 2); //convert high half of integer32 into ushort
                    var result = new ushort[] { converted, converted2 }; //set up result 
                    // Trace for 65538 on a little-endian host: halves [0x0002, 0x0001] reverse to
                    // [0x0001, 0x0002].
                    if (BitConverter.IsLittleEndian) Array.Reverse(result); //reverse the result to get the right endian
                    await Master.WriteMultipleRegistersAsync(slaveAddress, startAddress, result); //write to device
                }
                catch (Exception ex)
                {
                    _OnError.OnNext(ex);
                    throw;
                }
            });
        }
        #endregion
    }
}
