/*
 * Represents one BASIS flow device reached over a shared Connection. Every register helper casts
 * that connection to ModbusConnection and addresses the device by its Modbus ID, while the
 * Transact helpers prefix each line with the ASCII device ID. The constructor hands this device to
 * each command group, then builds a Looper that reads the data frame at the polling rate, reports
 * success or error to PollingStatus and updates IsConnected. StartPolling, StopPolling and
 * PausePolling all go through one AsyncQueue. Settings such as the name, the IDs, the connection
 * and the scale backups are Signals whose change streams feed Changes. The calibration methods
 * move a 3000-point table of low, middle and high bytes between the registers from 0xE000 and
 * lists of Basis2CalibrationFittingData, and temporary rescaling writes the full scale times 10000
 * to register 33548.
 */
using Cyvira.Core.Commands;
using Cyvira.Core.Commands.BASIS;
using Cyvira.Core.Data;
using Cyvira.Core.Data.Calibration;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using static System.Collections.Specialized.BitVector32;

namespace Cyvira.Core.Devices
{
    using Calibration = Cyvira.Core.Commands.BASIS.Calibration;
    using Control = Cyvira.Core.Commands.BASIS.Control;
    using Flow = Cyvira.Core.Commands.BASIS.Flow;
    using Gas = Cyvira.Core.Commands.BASIS.Gas;
    using PID = Cyvira.Core.Commands.BASIS.PID;
    using Registers = Cyvira.Core.Commands.BASIS.Registers;
    using STP = Cyvira.Core.Commands.BASIS.STP;
    using Tare = Cyvira.Core.Commands.BASIS.Tare;
    using Totalizer = Cyvira.Core.Commands.BASIS.Totalizer;

    public class BASISDevice : IDevice
    {
        public DeviceType Type => DeviceType.BASIS;

        /// <summary>
        /// Runs the polling body built in the constructor. Its Running flag is what IsPolling and
        /// StopPolling check, and its Rate is kept in step by the PollingRate setter.
        /// </summary>
        private readonly Looper CommandPoller;
        /// <summary>
        /// Tuple of ASCII ID, Modbus ID and connection. It is rebuilt on each access, so it
        /// reflects the current values of those signals.
        /// </summary>
        public object Structure => (DeviceID, ModbusID, Connection);

        public IDataFrame DataFrame { get; }
        public IManufactureInfo ManufactureInfo { get; }
        public IMeasurement Measurement { get; }
        public Registers Registers { get; }
        public Config Config { get; }
        public Flow Flow { get; }
        public IControl Control { get; }
        public ICalibration Calibration { get; }
        public IGas Gas { get; }
        public PID PID { get; }
        public ISTP STP { get; }
        public Tare Tare { get; }
        public Totalizer Totalizer { get; }


        /// <summary>
        /// Both histories start empty and are replaced as a whole through their setters, since an
        /// ImmutableList cannot be changed in place.
        /// </summary>
        public ImmutableList<Data.ControlOptimization.OptimizationResult> OptimizationHistory { get; set; } = ImmutableList<Data.ControlOptimization.OptimizationResult>.Empty;
        public ImmutableList<Data.ControlOptimization.ResponseAnalysisResult> ResponseAnalysisHistory { get; set; } = ImmutableList<Data.ControlOptimization.ResponseAnalysisResult>.Empty;

        /// <summary>
        /// Create a new BASIS device.
        /// </summary>
        /// <param name="name">Optional name of the device</param>
        /// <param name="deviceID">ASCII ID of the device</param>
        /// <param name="connection">Connection over which device will be accessed</param>
        /// <param name="pollingRate">Rate at which device will be polled if opened</param>
        /// <param name="modbusID">Modbus ID of the device</param>
        public BASISDevice(Option<string> name, string deviceID, Connection connection, Option<TimeSpan> pollingRate = default, Option<int> modbusID = default)
        {
            _Name = SignalUtil.Signal(name);
            _DeviceID = SignalUtil.Signal(deviceID);
            // The Modbus ID defaults to 1 when none is given.
            _ModbusID = SignalUtil.Signal(modbusID.Or(() => 1));
            _Connection = SignalUtil.Signal(connection);

            // SensorOffset starts at 0.
            _SensorOffset = new(0);
            // The default polling interval is 150 ms.
            _PollingRate = SignalUtil.Signal(pollingRate.Or(() => TimeSpan.FromMilliseconds(150)));

            // The scale and calibration backups start empty. RescaleTemporarily and
            // GetRescaledCalData fill them.
            _OptimalCalibrationValveDrive = new(Option<double>.None);

            _OriginalScale = new(Option<Reading>.None);

            _CalibrationDataBeforeRescale = new(Option<List<Basis2CalibrationFittingData>>.None);

            // Each command group receives this device and issues its reads, writes and
            // transactions through it.
            DataFrame = new Commands.BASIS.DataFrame(this);
            ManufactureInfo = new Commands.ManufactureInfo(this);
            Measurement = new Commands.BASIS.Measurement(this);
            Registers = new Commands.BASIS.Registers(this);
            Config = new Config(this);
            Gas = new Gas(this);
            PID = new PID(this);
            STP = new STP(this);
            Calibration = new Calibration(this);
            Flow = new Flow(this);
            Control = new Control(this);
            Totalizer = new Totalizer(this);
            Tare = new Tare(this);


            // Counts consecutive polling failures. The poll closure captures it, so the count
            // survives between ticks; only a success resets it.
            int errorCount = 0;
            CommandPoller = new(async token =>
            {
                try
                {
                    // Any exception from the data frame read lands in the catch below. A success
                    // is reported on every tick.
                    await DataFrame.Read.Run(3);
                    _PollingStatus.OnNext(new DevicePollingSuccess(this));

                    // Only a recovery from errors or the first success touches IsConnected, so
                    // steady success does not republish the value each tick.
                    if (errorCount > 0 || !_IsConnected.Value)
                    {
                        errorCount = 0;
                        _IsConnected.Value = true;
                    }
                }
                catch (Exception e)
                {
                    // Every failed tick is reported, not only the first of a streak.
                    _PollingStatus.OnNext(new DevicePollingError(this, e));

                    // Only the first failure of a streak clears IsConnected, so the signal changes
                    // once per outage rather than on every tick.
                    if (errorCount == 0)
                        _IsConnected.Value = false;

                    // Failures one to four return after reporting. The fifth makes the count 5 and
                    // parks the body here, waking each second until the token is cancelled.
                    // Task.Delay then throws, so the body ends through that exception. The count
                    // is not reset here, so after a restart a further failure goes straight back
                    // into this wait.
                    if (++errorCount >= 5)
                    {
                        while (!token.IsCancellationRequested)
                            await Task.Delay(1 * 1000, token);
                    }
                }
            }, PollingRate);
        }

        /// <summary>
        /// Refreshes the command groups one after another in this fixed order. Nothing catches
        /// here, so a failure stops the remaining refreshes and reaches the caller.
        /// </summary>
        public async Task Refresh()
        {
            await ManufactureInfo.Refresh();
            await Gas.Refresh();
            await Flow.Refresh();
            await Control.Refresh();
            await Config.Refresh();
            await Measurement.Refresh();
        }


        /// <summary>
        /// All polling start, stop and pause requests run through this queue.
        /// </summary>
        private readonly AsyncQueue Queue = new();
        public async Task StartPolling(bool readInfo = true)
        {
            // Reading the manufacture info first is optional. Its errors go to PollingStatus
            // instead of the caller, so polling still starts when the read fails.
            if (readInfo)
                await RunReportingErrors(async () =>
                {
                    await ManufactureInfo.Read.ResultOrRun(TimeSpan.FromSeconds(1), 3);
                });

            await Queue.Run(CommandPoller.Start);
        }

        /// <summary>
        /// Does nothing unless the poller is running.
        /// </summary>
        public async Task StopPolling() { if (CommandPoller.Running) await Queue.Run(CommandPoller.Stop); }

        /// <summary>
        /// Runs body with polling halted. If the poller is running, it is stopped, body runs, and
        /// the finally restarts it even when body throws. If polling was off, body simply runs and
        /// polling stays off.
        /// </summary>
        public async Task PausePolling(Func<Task> body) =>
            await Queue.Run(async () =>
           {
               if (IsPolling)
               {
                   try
                   {
                       await CommandPoller.Stop();

                       await body();
                   }
                   finally
                   {
                       CommandPoller.Start();
                   }
               }
               else
               {
                   await body();
               }
           });

        /// <summary>
        /// Read a string from modbus registers
        /// </summary>
        /// <param name="registerAddress">Starting at this address</param>
        /// <param name="numOfPoints">For this number of registers</param>
        /// <returns></returns>
        public async Task<string> ReadString(int registerAddress, int numOfPoints = 1, bool trimWhitespace = true) =>
            await ((ModbusConnection)Connection).ReadString((byte)ModbusID, (ushort)registerAddress, (ushort)numOfPoints, trimWhitespace);

        /// <summary>
        /// Each register helper below casts Connection to ModbusConnection, which throws
        /// InvalidCastException for any other connection type. It also narrows the Modbus ID to
        /// byte and the address to ushort.
        /// </summary>
        public async Task<int> ReadInteger(int registerAddress) =>
            await ((ModbusConnection)Connection).ReadInteger((byte)ModbusID, (ushort)registerAddress);

        public async Task<uint> ReadIntegerUnsigned(int registerAddress) =>
            await ((ModbusConnection)Connection).ReadIntegerUnsigned((byte)ModbusID, (ushort)registerAddress);

        public async Task<int> ReadInteger32Signed(int registerAddress) =>
            await ((ModbusConnection)Connection).ReadInteger32Signed((byte)ModbusID, (ushort)registerAddress);

        public async Task<uint> ReadInteger32Unsigned(int registerAddress) =>
            await ((ModbusConnection)Connection).ReadInteger32Unsigned((byte)ModbusID, (ushort)registerAddress);

        public async Task<string[]> ReadBinary(int registerAddress) =>
            await ((ModbusConnection)Connection).ReadBinary((byte)ModbusID, (ushort)registerAddress);

        /// <summary>
        /// Read certain amount of modbus registers
        /// </summary>
        /// <param name="registerAddress">Starting at this address</param>
        /// <returns></returns>
        public async Task<ushort[]> Read(int registerAddress) => await ((ModbusConnection)Connection).Read((byte)ModbusID, (ushort)registerAddress, 1);

        /// <summary>
        /// Read certain amount of modbus registers
        /// </summary>
        /// <param name="registerAddress">Starting at this address</param>
        /// <param name="numOfPoints">For this number of registers</param>
        /// <returns></returns>
        public async Task<ushort[]> Read(int registerAddress, int numOfPoints) => await ((ModbusConnection)Connection).Read((byte)ModbusID, (ushort)registerAddress, (ushort)numOfPoints);

        /// <summary>
        /// Write to a modbus register
        /// </summary>
        /// <param name="registerAddress">Starting at this address</param>
        /// <param name="newValue">The value to write</param>
        /// <returns></returns>
        public async Task Write(int registerAddress, int newValue) =>
            await ((ModbusConnection)Connection).Write((byte)ModbusID, (ushort)registerAddress, new ushort[] { (ushort)newValue });

        /// <summary>
        /// Write to a modbus register
        /// </summary>
        /// <param name="registerAddress">Starting at this address</param>
        /// <param name="newValue">The value to write</param>
        /// <returns></returns>
        public async Task WriteString(int registerAddress, int registerSpan, string newValue) =>
            await ((ModbusConnection)Connection).WriteString((byte)ModbusID, (ushort)registerAddress, (ushort)registerSpan, newValue);

        /// <summary>
        /// The rescale methods use this to put the encoded full scale into register 33548.
        /// </summary>
        public async Task WriteInteger32Unsigned(int registerAddress, uint newValue) =>
            await ((ModbusConnection)Connection).WriteInteger32Unsigned((byte)ModbusID, (ushort)registerAddress, newValue);

        public async Task Write(int registerAddress, ushort newValue) =>
            await ((ModbusConnection)Connection).Write((byte)ModbusID, (ushort)registerAddress, new[] { newValue });

        public async Task Write(int registerAddress, ushort[] newValues) =>
            await ((ModbusConnection)Connection).Write((byte)ModbusID, (ushort)registerAddress, newValues);

        /// <summary>
        /// Packs bytes pairwise into 16-bit registers with Buffer.BlockCopy, so each register
        /// follows the machine byte order. For example, on little-endian hardware {0x01, 0x02,
        /// 0x03} is padded to four bytes and becomes the registers {0x0201, 0x0003}.
        /// </summary>
        public async Task Write(int registerAddress, byte[] values)
        {
            // Padding builds a new array, so the caller's array is left unchanged.
            if (values.Length % 2 != 0)
                values = values.Append((byte)0).ToArray(); // Length must be even to convert to ushort[]

            ushort[] convertedValue = new ushort[values.Length / 2];
            Buffer.BlockCopy(values, 0, convertedValue, 0, values.Length);
            await ((ModbusConnection)Connection).Write((byte)ModbusID, (ushort)registerAddress, convertedValue);
        }

        /// <summary>
        /// Asks the connection which device type answers to the ASCII ID within 250 ms, and reports
        /// whether that type is BASIS.
        /// </summary>
        public async Task<bool> Exists() =>
            await ((ModbusConnection)Connection).GetType(DeviceID, TimeSpan.FromMilliseconds(250)) == DeviceType.BASIS;


        public bool IsPolling => CommandPoller.Running;

        #region Signals

        /// <summary>
        /// True only when Name holds a value.
        /// </summary>
        public bool HasCustomName => _Name.Value.HasValue(out _);

        /// <summary>
        /// Falls back to a label built from the Modbus ID and the connection name. For example,
        /// Modbus ID 7 on a connection named X gives "BASIS (7) X".
        /// </summary>
        public string NameOrDefault => Name.HasValue(out var n) ? n : $"BASIS ({ModbusID}) {Connection.Name}";

        /// <summary>
        /// Each setting below is a Signal. The property reads and writes the current value, and the
        /// matching Changes observable streams the updates.
        /// </summary>
        public Option<string> Name { get => _Name.Value; set => _Name.Value = value; }
        public IObservable<Option<string>> NameChanges => _Name.Values;
        private readonly Signal<Option<string>> _Name;

        public string DeviceID { get => _DeviceID.Value; set => _DeviceID.Value = value; }
        public IObservable<string> DeviceIDChanges => _DeviceID.Values;
        private readonly Signal<string> _DeviceID;

        /// <summary>
        /// Every register call reads this value when it runs, so changing it redirects all later
        /// reads and writes.
        /// </summary>
        public int ModbusID { get => _ModbusID.Value; set => _ModbusID.Value = value; }
        public IObservable<int> ModbusIDChanges => _ModbusID.Values;
        private readonly Signal<int> _ModbusID;

        public bool IsConnected => _IsConnected.Value;
        public IObservable<bool> IsConnectedChanges => _IsConnected.Values;
        /// <summary>
        /// Starts false. Only the poll body changes it.
        /// </summary>
        private readonly Signal<bool> _IsConnected = SignalUtil.Signal(false);

        public uint SensorOffset { get => _SensorOffset.Value; set => _SensorOffset.Value = value; }
        public IObservable<uint> SensorOffsetChanges => _SensorOffset.Values;
        private readonly Signal<uint> _SensorOffset;

        //Store the previously optimal valve drive parameter.
        public Option<double> OptimalCalibrationValveDrive { get => _OptimalCalibrationValveDrive.Value; set => _OptimalCalibrationValveDrive.Value = value; }
        public IObservable<Option<double>> OptimalCalibrationValveDriveChanges => _OptimalCalibrationValveDrive.Values;
        private readonly Signal<Option<double>> _OptimalCalibrationValveDrive;

        //Store the scale of the device to know what to restore when rescaling temporarily
        public Option<Reading> OriginalScale { get => _OriginalScale.Value; set => _OriginalScale.Value = value; }
        public IObservable<Option<Reading>> OriginalScaleChanges => _OriginalScale.Values;
        /// <summary>
        /// RescaleTemporarily sets this before it writes, and RestoreOriginalScale reads it. It is
        /// not cleared after a restore.
        /// </summary>
        private readonly Signal<Option<Reading>> _OriginalScale;

        //Store the cal data that was on DUT before any rescaling was performed
        public Option<List<Basis2CalibrationFittingData>> CalibrationDataBeforeRescale { get => _CalibrationDataBeforeRescale.Value; set => _CalibrationDataBeforeRescale.Value = value; }
        public IObservable<Option<List<Basis2CalibrationFittingData>>> CalibrationDataBeforeRescaleChanges => _CalibrationDataBeforeRescale.Values;
        /// <summary>
        /// GetRescaledCalData fills this with the table read from the device. Each call overwrites
        /// the previous backup.
        /// </summary>
        private readonly Signal<Option<List<Basis2CalibrationFittingData>>> _CalibrationDataBeforeRescale;

        /// <summary>
        /// Replacing the connection affects every later register and transact call. The register
        /// helpers need it to be a ModbusConnection.
        /// </summary>
        public Connection Connection { get => _Connection.Value; set => _Connection.Value = value; }
        public IObservable<Connection> ConnectionChanges => _Connection.Values;
        private readonly Signal<Connection> _Connection;

        public TimeSpan PollingRate
        {
            get => _PollingRate.Value;
            set
            {
                _PollingRate.Value = value;
                // The poller holds its own Rate and received only the initial value in the
                // constructor, so that Rate is updated here alongside the signal.
                CommandPoller.Rate = value;
            }
        }
        private readonly Signal<TimeSpan> _PollingRate;

        /// <summary>
        /// Sends two newline sequences without waiting for a reply.
        /// </summary>
        public async Task TransactClear() =>
            await Connection.WriteLineNoResponse(Connection.NewLine + Connection.NewLine);

        /// <summary>
        /// A command is sent as the device ID followed by the line.
        /// </summary>
        public async Task<string> Transact(string line, Option<TransactSettings> settings = default) =>
            await Connection.Transact(DeviceID + line, settings);

        /// <summary>
        /// Sends the bare device ID with no command text.
        /// </summary>
        public async Task<string> TransactDataFrame(Option<TransactSettings> settings = default) =>
            await Connection.Transact(DeviceID, settings);

        /// <summary>
        /// Streams the table's lines as they arrive. TransactTableAll below collects them into one
        /// list instead.
        /// </summary>
        public IObservable<string> TransactTable(string line, Option<TransactSettings> settings = default) =>
            Connection.TransactTable(DeviceID + line, settings);

        public async Task<ImmutableList<string>> TransactTableAll(string line, Option<TransactSettings> settings = default) =>
            await Connection.TransactTableAll(DeviceID + line, settings);

        public IObservable<TimeSpan> PollingRateChanges => _PollingRate.Values;

        public bool Similar(IDevice other) => StructuralUtil.TypedStructure(this).Equals(StructuralUtil.TypedStructure(other));

        /// <summary>
        /// The one-slot ReplaySubject replays the latest status to each new subscriber. The stream
        /// is passed through ObservableUtil.OnTaskPool.
        /// </summary>
        public IObservable<DevicePollingStatus> PollingStatus => ObservableUtil.OnTaskPool(_PollingStatus);
        readonly ReplaySubject<DevicePollingStatus> _PollingStatus = new(1);

        /// <summary>
        /// Writes the saved full scale back to register 33548 in factory mode, as an unsigned value
        /// with four implied decimals (5.0 becomes 50000). Returns false when no scale was saved,
        /// when the saved reading has no value, or when any step throws.
        /// </summary>
        public async Task<bool> RestoreOriginalScale()
        {
            if (OriginalScale.HasValue(out var reading) && reading.Value.HasValue(out var originalFS))
            {
                try
                {
                    await Registers.EnableFactoryMode();

                    // The cast truncates toward zero, so 1.23456 is written as 12345.
                    uint bits = (uint)(originalFS * 10000);

                    await WriteInteger32Unsigned(33548, bits);

                    return true;

                }
                catch (Exception)
                {

                    //failed to restore scale
                    return false;
                }
            }
            else
            {
                // No original scale saved
                return false;
            }

        }
        /// <summary>
        /// Reads the current mass flow scale into OriginalScale, then writes the original times
        /// scaleFactor with the same four-decimal encoding (full scale 10 with factor 0.5 writes
        /// 50000). Each call replaces the backup with the scale read at that moment. A failed scale
        /// read throws instead of returning false.
        /// </summary>
        public async Task<bool> RescaleTemporarily(double scaleFactor)
        {
            OriginalScale = await Measurement.ReadMassFlowScale();

            if (OriginalScale.HasValue(out var reading) && reading.Value.HasValue(out var originalFS))
            {
                try
                {
                    await Registers.EnableFactoryMode();

                    double newScale = originalFS * scaleFactor;
                    uint bits = (uint)(newScale * 10000);

                    await WriteInteger32Unsigned(33548, bits);

                    return true;

                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                // No scale reading available
                return false;
            }

        }

        /// <summary>
        /// Reads the device table, saves it as CalibrationDataBeforeRescale, and converts each
        /// point to a 24-bit count against the new full scale. The result is only returned; nothing
        /// is written to the device here. The full scale is read here and read again inside
        /// GetFittedCalData.
        /// </summary>
        public async Task<List<Basis2CalibrationFittingData>> GetRescaledCalData(CancellationToken token, double scaleFactor)
        {
           
            // A full-scale reading without a value aborts with InvalidDataException before any
            // table read.
            if (!(await Measurement.ReadScale.Run(new MeasurementInfo(5, default), 3)).Value.HasValue(out var dutFullScale))
                throw new InvalidDataException("Missing device full scale reading");

            //Get original cal data that was on DUT.
            var originalData = await GetFittedCalData(token);

            //Store it
            CalibrationDataBeforeRescale = originalData;

            List<Basis2CalibrationFittingData> rescaledData = new();
            double newScale = dutFullScale * scaleFactor;

            //translate original cal data to new scale
            foreach (var fittingData in CalibrationDataBeforeRescale.RequireValue("Missing calibration data before rescaling"))
            {
                // Worked example: ToReading 5 with newScale 10 gives 320000. The high byte is
                // floor(320000 / 65536) = 4, leaving 57856. The middle byte is 57856 / 256 = 226,
                // and the low byte is 0.
                double newReading = fittingData.ToReading * 640000 / newScale;
                byte newHigh = (byte)Math.Floor(newReading / (Math.Pow(2, 16)));
                byte newMid = (byte)Math.Floor((newReading - (newHigh * Math.Pow(2, 16))) / (Math.Pow(2, 8)));
                byte newLow = (byte)Math.Floor(newReading - (newHigh * Math.Pow(2, 16)) - (newMid * Math.Pow(2, 8)));

                rescaledData.Add(new Basis2CalibrationFittingData(
                    fittingData.Index, fittingData.SensorCount,
                    newLow, newMid, newHigh, newScale
                    ));

            }

            return rescaledData;
        }

        /// <summary>
        /// Makes 30 passes. Pass i reads 50 registers each at 0xE000+i, 0xE000+i+30 and
        /// 0xE000+i+60, and splits every register into two bytes. 30 passes × 50 registers × 2
        /// bytes gives exactly 3000 bytes per list, one per point.
        /// </summary>
        public async Task<List<Basis2CalibrationFittingData>> GetFittedCalData(CancellationToken token)
        {
            if (!(await Measurement.ReadScale.Run(new MeasurementInfo(5, default), 3)).Value.HasValue(out var dutFullScale))
                throw new InvalidDataException("Missing device full scale reading");

            List<byte> lowBytes = new();
            List<byte> middleBytes = new();
            List<byte> highBytes = new();
            List<Basis2CalibrationFittingData> fittingDataList = new();

            ushort startAddress = 0xE000; // 10-bit function code (#57344)
            for (int i = 0; i < 30; i++) //30 read transactions, reading 50 registers each time (150 points each interation)
            {
                // Cancellation is checked once per pass, so a cancel takes effect only after the
                // current three reads finish.
                token.ThrowIfCancellationRequested();

                var currentReadLow = await Read(startAddress, 50);

                var currentReadMiddle = await Read((ushort)(startAddress + 30), 50);

                var currentReadHigh = await Read((ushort)(startAddress + 30 + 30), 50);

                AppendRegisterBytes(lowBytes, currentReadLow);
                AppendRegisterBytes(middleBytes, currentReadMiddle);
                AppendRegisterBytes(highBytes, currentReadHigh);

                startAddress++;
            }

            // Point i takes byte i from each list and uses i * 8 as SensorCount, so point 2999
            // gets 23992.
            for (int i = 0; i < 3000; i++)
            {
                token.ThrowIfCancellationRequested();

                fittingDataList.Add(new Basis2CalibrationFittingData(
                    i, i * 8, lowBytes[i], middleBytes[i], highBytes[i], dutFullScale
                ));

            }

            return fittingDataList;
        }

        /// <summary>
        /// Checks the size, sorts the caller's list in place by Index, enters factory mode, then
        /// writes 90 chunks of 100 points. Low bytes go to 0xE000 to 0xE01D, middle bytes to 0xE01E
        /// to 0xE03B and high bytes to 0xE03C to 0xE059, matching the +30 and +60 offsets used by
        /// GetFittedCalData. A failure in EnableFactoryMode throws rather than returning false.
        /// </summary>
        public async Task<bool> SetFittedCalData(List<Basis2CalibrationFittingData> value, IObserver<(CalStatus, string)> status = null)
        {
            //Ensure passed in data matches expected length.
            if (value.Count != 3000)
            {
                // A list of the wrong size is reported and refused before the device is touched.
                status?.OnNext((CalStatus.Error, "Calibration fitting data must be exactly 3000 points"));
                return false;
            }

            // Make sure data is ordered by index
            value.Sort((x, y) => x.Index.CompareTo(y.Index));

            //enable factory mode
            await Registers.EnableFactoryMode();

            status?.OnNext((CalStatus.Info, "Writing calibration data table to device..."));
            ushort startAddress = 57344; // 0xE000 10-bit function code

            try
            {
                // Write in 30 chunks of 100 for Low bytes
                for (int i = 0; i < value.Count; i += 100)
                {
                    var chunkLow = value.Skip(i).Take(100).ToArray();
                    await Write(startAddress++, chunkLow.Select(x => x.Low).ToArray());
                }

                // Write in 30 chunks of 100 for Middle bytes
                for (int i = 0; i < value.Count; i += 100)
                {
                    var chunkMiddle = value.Skip(i).Take(100).ToArray();
                    await Write(startAddress++, chunkMiddle.Select(x => x.Middle).ToArray());
                }

                // Write in 30 chunks of 100 for High bytes
                for (int i = 0; i < value.Count; i += 100)
                {
                    var chunkHigh = value.Skip(i).Take(100).ToArray();
                    await Write(startAddress++, chunkHigh.Select(x => x.High).ToArray());
                }

                status?.OnNext((CalStatus.Info, "Calibration data write successful"));
                return true;

            }
            catch (Exception)
            {
                // Any exception ends the write, is reported through status and returns false.
                // Chunks already sent stay on the device.
                status?.OnNext((CalStatus.Info, "Calibration data write failed"));
                return false;

            }

        }

        /// <summary>
        /// Looks up the rate's position in BaudRates.Basis and writes that index. A rate missing
        /// from the table gives index -1, which the ushort cast turns into 0xFFFF.
        /// </summary>
        public async Task ChangeBaudRate(int newBaud)
        {
            await ChangeBaudRateByID(Array.IndexOf(BaudRates.Basis, newBaud));
        }

        /// <summary>
        /// Register 21 takes the index. Errors other than a timeout are rethrown as a new Exception
        /// whose message is built by CombinedMessage. The local connection's own rate is not
        /// changed here.
        /// </summary>
        public async Task ChangeBaudRateByID(int baudID)
        {
            try
            {
                await Write(21, baudID);
            }
            catch (TimeoutException)
            {
                // One does expect a timeout since we just changed the baud rate of the responding device
            }
            catch (Exception ex)
            {
                throw new Exception(ex.CombinedMessage("Failed to update baud rate."));
            }
        }



        /// <summary>
        /// Writes the new ID to register 45 while still at the old ID. If that write throws,
        /// ModbusID is left unchanged.
        /// </summary>
        public async Task ChangeModbusID(int newID)
        {
            await Write(45, newID);
            // The device answers at the new ID from now on, so the read-back addresses it there.
            ModbusID = newID;
            await ManufactureInfo.ReadModbusID.Run();
        }

        /// <summary>
        /// The character is written to register 46 as its UTF-16 code, so 'B' becomes 66.
        /// </summary>
        public async Task ChangeASCIIID(char newID)
        {
            await Write(46, newID);
        }


        /// <summary>
        /// Always 0, so this hash never tells devices apart; telling them apart is left to Similar.
        /// </summary>
        public int SimilarHashCode() => 0;
        /// <summary>
        /// Merges the change streams of the connection state, the name and IDs, the connection, the
        /// poller and the polling rate. SensorOffset and the scale and calibration backups are not
        /// included.
        /// </summary>
        public Changes Changes => new Changes().With(IsConnectedChanges).With(NameChanges).With(DeviceIDChanges).With(ModbusIDChanges)
                                                .With(ConnectionChanges).With(CommandPoller.Changes.All()).With(PollingRateChanges);

        /// <summary>
        /// Runs body and turns any exception into a DevicePollingError on PollingStatus instead of
        /// throwing.
        /// </summary>
        async Task RunReportingErrors(Func<Task> body)
        {
            try
            { await body(); }
            catch (Exception e) { _PollingStatus.OnNext(new DevicePollingError(this, e)); }
        }

        /// <summary>
        /// Appends each register as two bytes in BitConverter order. On a little-endian machine
        /// 0x1234 adds 0x34 and then 0x12.
        /// </summary>
        internal static void AppendRegisterBytes(List<byte> list, ushort[] registers)
        {
            foreach (var i in registers)
            {
                byte[] byteArr = BitConverter.GetBytes(i);
                list.Add(byteArr[0]);
                list.Add(byteArr[1]);
            }
        }
        #endregion
    }
}
