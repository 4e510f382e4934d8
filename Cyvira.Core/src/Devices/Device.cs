using Cyvira.Core.Commands;
using Cyvira.Core.Data;
using Cyvira.Core.Data.ControlOptimization;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;

using System;
using System.Collections.Immutable;
using System.IO.Ports;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvira.Core.Devices {
    using PID = Cyvira.Core.Commands.PID;

    /// <summary>
    /// Represents a device, a configured DeviceController.
    /// </summary>
    public class Device : IDevice {
        private readonly Signal<Option<string>> _Name;
        private readonly Signal<string> _DeviceID;
        private readonly Signal<Connection> _Connection;
        private readonly Signal<TimeSpan> _PollingRate;
        private readonly Looper CommandPoller;

        /// <summary>
        /// An observable stream of DevicePollingStatus.
        /// Observers are guaranteed to recieve the most recent status, even if they subscribe later on in time.
        /// </summary>
        public IObservable<DevicePollingStatus> PollingStatus => _PollingStatus.OnTaskPool();
        private readonly ReplaySubject<DevicePollingStatus> _PollingStatus = new(1);

        /// <summary>
        /// Whether or not this device is currently polling.
        /// </summary>
        public IObservable<bool> IsPollingChanged => CommandPoller.RunningChanges;
        public bool IsPolling => CommandPoller.Running;

        /// <summary>
        /// Indicates if a device is connected/not connected to its receiver.
        /// </summary>
        public bool IsConnected => _IsConnected.Value;

        /// <summary>
        /// An observable stream of IsConnected.
        /// Observers are guaranteed to recieve the most recent status, even if they subscribe later on in time.
        /// </summary>
        public IObservable<bool> IsConnectedChanges => _IsConnected.Values;
        private readonly Signal<bool> _IsConnected = SignalUtil.Signal(false);

        public Registers Registers { get; }
        public IManufactureInfo ManufactureInfo { get; }
        public IGas Gas { get; }
        public IMeasurement Measurement { get; }
        public IDataFrame DataFrame { get; }
        public IControl Control { get; }
        public Pressure Pressure { get; }
        public Flow Flow { get; }
        public Totalizer Totalizer { get; }
        public Tare Tare { get; }
        public PID PID { get; }
        public ISTP STP { get; }
        public Screen Screen { get; }
        public EEPROM EEPROM { get; }
        public Bootloader Bootloader { get; }
        public ICalibration Calibration { get; }

        /// <summary>
        /// Whether or not the user has given this device a name.
        /// </summary>
        public bool HasCustomName => _Name.Value.HasValue(out _);

        /// <summary>
        /// The user defined name, or a name built from the device ID and the manufacture info or connection.
        /// </summary>
        public string NameOrDefault {
            get {
                if (Name.HasValue(out var name)) { return name; }
                if (ManufactureInfo.Read.Result.HasValue(out var info)) { return $"({DeviceID}) {info.Model} (SN {info.Serial})"; }
                return $"({DeviceID}) {Connection.Name}";
            }
        }

        public Option<string> Name {
            get => _Name.Value;
            set => _Name.Value = value;
        }
        public IObservable<Option<string>> NameChanges => _Name.Values;

        public string DeviceID {
            get => _DeviceID.Value;
            set => _DeviceID.Value = value;
        }
        public IObservable<string> DeviceIDChanges => _DeviceID.Values;

        public Connection Connection {
            get => _Connection.Value;
            set => _Connection.Value = value;
        }
        public IObservable<Connection> ConnectionChanges => _Connection.Values.WithChanges();

        public TimeSpan PollingRate {
            get => _PollingRate.Value;
            set {
                _PollingRate.Value = value;
                CommandPoller.Rate = value;
            }
        }
        public IObservable<TimeSpan> PollingRateChanges => _PollingRate.Values;

        public ImmutableList<OptimizationResult> OptimizationHistory { get; set; } = ImmutableList<OptimizationResult>.Empty;
        public ImmutableList<ResponseAnalysisResult> ResponseAnalysisHistory { get; set; } = ImmutableList<ResponseAnalysisResult>.Empty;

        // All interaction between the user and the device should be prioritized over polling.
        // If a user attempts to write a setpoint, write the registers, etc. this should be allowed to occur before the next poll of commands.
        // If polling were to occur during this interaction, the setpoint may get overwritten by what the last poll recieved.
        // This does not cause the device to outright fail, however it is an issue in that the user wants that setpoint to persist.
        // If the setpoint changes mid poll, it should be taken as the new desired setpoint.
        // This implementation gives control to the user over the device during polling.
        private readonly AsyncQueue Queue = new();

        /// <summary>
        /// Represents the connection to be utilized between the application and the Cyvira device.
        /// </summary>
        /// <param name="name">A user defined name for the device</param>
        /// <param name="deviceID">The deviceID of the device obtained from Device Config</param>
        /// <param name="connection">The medium of communication between the device and application (COM, USART, WLL, RPL)</param>
        /// <param name="pollingRate">The time duration between polls. Set according to the requirements of your application</param>
        public Device(
            Option<string> name,
            string deviceID,
            Connection connection,
            Option<TimeSpan> pollingRate = default,
            Option<ImmutableList<OptimizationResult>> optimizationHistory = default,
            Option<ImmutableList<ResponseAnalysisResult>> responseAnalysisHistory = default
        ) {
            // Plain serial connections are always upgraded to Modbus here, so the rest of the
            // class, including port recovery and the Exists timeout, only ever sees a
            // ModbusConnection for COM devices.
            if (connection is SerialPortConnection spc) { connection = new ModbusConnection(spc.COMPort, spc.BaudRate, spc.NewLine, spc.Timeout); }

            _Name = SignalUtil.Signal(name);
            _DeviceID = SignalUtil.Signal(deviceID);
            _Connection = SignalUtil.Signal(connection);
            // With no rate given, polling runs every 150 ms.
            _PollingRate = SignalUtil.Signal(pollingRate.Or(() => TimeSpan.FromMilliseconds(150)));

            // An empty history is treated the same as none, leaving the shared empty list in
            // place.
            if (optimizationHistory.HasValue(out var unwrappedOptimizationHistory) && unwrappedOptimizationHistory.Any()) {
                OptimizationHistory = unwrappedOptimizationHistory;
            }
            if (responseAnalysisHistory.HasValue(out var unwrappedResponseAnalysisHistory) && unwrappedResponseAnalysisHistory.Any()) {
                ResponseAnalysisHistory = unwrappedResponseAnalysisHistory;
            }

            // These command groups take this device in their constructors, so they must be created
            // after the signals above they may read.
            Registers = new(this);
            ManufactureInfo = new Commands.ManufactureInfo(this);
            Gas = new Commands.Gas(this);
            Measurement = new Commands.Measurement(this);
            DataFrame = new Commands.DataFrame(this);
            Control = new Commands.Control(this);
            Pressure = new(this);
            Flow = new(this);
            Totalizer = new(this);
            Tare = new(this);
            PID = new(this);
            STP = new Commands.STP(this);
            Screen = new(this);
            EEPROM = new(this);
            Bootloader = new(this);
            Calibration = new Commands.Calibration(this);

            // Consecutive poll failures; a success resets it to zero.
            var errorCount = 0;

            /// With this command poller's cancellation operation currently unimplemented,
            /// if the device is unable to communicate this will create an inordinate number
            /// of exceptions representing a disconnect (these exceptions are handled and passed to the user as useful status),
            /// making it difficult to distinguish between their useful error messages.
            ///
            /// There's no real consequence of this other than the exceptions existing in the debugger, so this issue can probably be ignored.
            CommandPoller = new(async token => {
                try {
                    // Each poll reads only the data frame, with up to 3 attempts.
                    await DataFrame.Read.Run(3);
                    _PollingStatus.OnNext(new DevicePollingSuccess(this));

                    // The connected flag is only written when it would change or after errors, so
                    // a steady stream of successes does not re-emit IsConnected.
                    if (errorCount > 0 || !_IsConnected.Value) {
                        errorCount = 0;
                        _IsConnected.Value = true;
                    }
                } catch (Exception ex) {
                    // A missing port file means the serial port vanished, so other port names are
                    // tried; on success this cycle reports nothing and the next poll runs
                    // normally.
                    if (ex.Message.Contains("Could not find file")) {
                        if (await TryRecoverPort()) { return; }
                    }

                    // An exception whose message mentions a null value is reported as a device
                    // timeout.
                    _PollingStatus.OnNext(new DevicePollingError(this, ex.Message.Contains("Value cannot be null")
                        ? new TimeoutException("No response from device")
                        : ex
                    ));
                    // Only the first failure in a run flips IsConnected to false, so observers see
                    // one change per outage.
                    if (errorCount == 0) { _IsConnected.Value = false; }
                    // From the fifth consecutive failure on, each cycle blocks probing once a
                    // second until the device answers or polling is cancelled, instead of raising
                    // an exception every cycle.
                    if (++errorCount >= 5) {
                        // prevents console overload of exceptions when a device isn't communicating
                        // (i.e. offline, USB unplugged)
                        while (!token.IsCancellationRequested && !await Exists()) {
                            await Task.Delay(1000, token);
                        }
                    }
                }
            }, PollingRate);
        }

        /// <summary>
        /// Refreshes all cached properties with their read values.
        /// </summary>
        public async Task Refresh() {
            // Refreshes run one after another, in this order, so a failure stops the remaining
            // ones; Screen, EEPROM, Bootloader and Calibration are not refreshed.
            await Registers.Refresh();
            await ManufactureInfo.Refresh();
            await Gas.Refresh();
            await Measurement.Refresh();
            await DataFrame.Refresh();
            await Control.Refresh();
            await Pressure.Refresh();
            await Flow.Refresh();
            await Totalizer.Refresh();
            await Tare.Refresh();
            await PID.Refresh();
            await STP.Refresh();
        }

        /// <summary>
        /// Scans all port names for one with a working device, for restoration of the selected port by leaving and
        /// reentering a COM device configuration.
        /// </summary>
        private async Task<bool> TryRecoverPort() {
            var connection = Connection;
            // Only Modbus connections are tied to a port name that can be swapped.
            if (connection is not ModbusConnection modbusConnection) { return false; }

            var originalPort = modbusConnection.COMPort;
            // Every available port is tried in turn, and the connection is left on the first one
            // where the device answers.
            foreach (var portName in SerialPort.GetPortNames()) {
                await modbusConnection.Update(comPort: portName);
                await Task.Delay(100); // Sometimes responds incorrectly the first try, so just duct-tape fix
                if (await Exists()) { return true; }
            }

            // Reconnect original port
            await modbusConnection.Update(comPort: originalPort);
            return false;
        }

        /// <summary>
        /// Requests for the poller to run polling commands over the specified PollingRate. Provided that the application
        /// using this API allows for the device to be polling continuously.
        /// </summary>
        public async Task StartPolling(bool readInfo = true) {
            // A failed info read is reported as a polling error and does not stop polling from
            // starting; a cached result younger than one second is reused.
            if (readInfo) { await TryAsync(async () => { await ManufactureInfo.Read.ResultOrRun(TimeSpan.FromSeconds(1), 3); }); }
            // Start and stop go through the same queue as user work, so they cannot interleave
            // with a paused body.
            await Queue.Run(CommandPoller.Start);
        }

        /// <summary>
        /// Asks the poller to stop - may continue to poll if the queue has already been accessed.
        /// </summary>
        public async Task StopPolling() {
            await Queue.Run(CommandPoller.Stop);
        }

        /// <summary>
        /// Pauses polling and runs the body of the call.
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        public async Task PausePolling(Func<Task> body) {
            await Queue.Run(async () => {
                // Polling is restarted only when it was running before, and the finally restarts
                // it even if the body throws.
                if (IsPolling) {
                    try {
                        await CommandPoller.Stop();
                        await body();
                    } finally {
                        CommandPoller.Start();
                    }
                } else {
                    await body();
                }
            });
        }

        /// <summary>
        /// Changes the device ID of the associated device. Can be called without having a device, but will only work on
        /// older firmware versions.
        /// </summary>
        /// <param name="newID">New device ID to set to. Must be 0-9 or A-Z or a-z.</param>
        /// <returns>Device's response after execution.</returns>
        public async Task<string> ChangeDeviceID(char newID) {
            // This command is sent without the usual space after the ID.
            var r = await Connection.Transact($"{DeviceID}@={newID}");
            // The stored ID only changes when the reply starts with the new ID, so a failed change
            // keeps addressing the device by the old one.
            if (r.StartsWith(newID)) { DeviceID = newID.ToString(); }
            return r;
        }

        /// <summary>
        /// Changes the RS-485 baud rate of the device. The device will not function until this is changed to
        /// match the baud rate of the Modbus Transceiver adapter being used.
        ///
        /// Returns an empty string in the event of a timeout due to the response sent by the device having an
        /// incorrect conjugate symmetry when switching to a different baud rate via this command. The value is
        /// changed either way.
        /// </summary>
        /// <param name="newBaudRate">New RS-485 baud rate of the device.</param>
        /// <returns>Device's response after execution.</returns>
        public async Task<string> ChangeBaudRate(int newBaudRate) {
            // A rate not in the known list falls back to index 2.
            var i = 2;
            if (BaudRates.All.Any(x => x == newBaudRate)) {
                i = Array.IndexOf(BaudRates.All, newBaudRate);
            }
            // Register 17 packs the ID character in the high byte and 240 plus the rate index in
            // the low byte; for ID 'A' (65) and index 3 this is 65*256+243 = 16883.
            var n = DeviceID[0] * 256 + 240 + i;
            var msg = $"{DeviceID}W17={n}";
            try {
                // A short 100 ms timeout is used because the reply may be unreadable once the
                // device switches rate.
                return await Connection.Transact(msg, new(new(TimeSpan.FromMilliseconds(100))));
            } catch (TimeoutException) {
                // A timeout returns an empty string without being reported; other errors are
                // reported as polling errors and also return empty.
                return string.Empty;
            } catch (Exception ex) {
                _PollingStatus.OnNext(new DevicePollingError(this, ex));
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs a transact clear command and discards the response to clear an Cyvira Modbus TCP+ device of a data rush error.
        /// </summary>
        public async Task TransactClear() {
            // Writes two line endings and waits for no reply.
            await Connection.WriteLineNoResponse($"{Connection.NewLine}{Connection.NewLine}");
        }

        /// <summary>
        /// Respresents a transaction with the device.
        /// Returns Device's response given a command and device ID. An exception is thrown if there is no response within a certain timeout.
        /// </summary>
        /// <param name="line">The command to write to the device.</param>
        /// <returns>Device's Response.</returns>
        public async Task<string> Transact(string line, Option<TransactSettings> settings = default) { return await Connection.Transact($"{DeviceID} {line}", settings); }

        /// <summary>
        /// Returns device data frame.
        /// </summary>
        /// <returns>Device Data Frame</returns>
        public async Task<string> TransactDataFrame(Option<TransactSettings> settings = default) { return await Connection.Transact($"{DeviceID}", settings); }

        /// <summary>
        /// Represents a transaction with the device.
        /// Returns a table of Device's response given a command and device ID however, observable stream provides granularity.
        /// </summary>
        /// <param name="line">The command to write to the device.</param>
        /// <returns>Device's Response.</returns>
        public IObservable<string> TransactTable(string line, Option<TransactSettings> settings = default) { return Connection.TransactTable($"{DeviceID} {line}", settings); }

        /// <summary>
        /// Represents a transaction with the device.
        /// Returns a table of Device's response given a command and device ID however, caller is to wait until the full table is received.
        /// </summary>
        /// <param name="line">The command to write to the device.</param>
        /// <returns>Device's Response.</returns>
        public async Task<ImmutableList<string>> TransactTableAll(string line, Option<TransactSettings> settings = default) { return await Connection.TransactTableAll($"{DeviceID} {line}", settings); }

        /// <summary>
        /// Checks to see if the device exists at the specified baud, parity, port, timeout for the Modbus Connection,
        /// or ID and timeout for the Wireless Connection
        /// </summary>
        /// <returns>True if the device exists, false otherwise.</returns>
        public async Task<bool> Exists() {
            try {
                // Modbus links get a 35 ms probe timeout, other links the wireless default.
                var timeout = Connection switch {
                    ModbusConnection => TimeSpan.FromMilliseconds(35),
                    _ => Connection.DefaultWirelessTimeout
                };
                // The data-frame probe is tried with up to 2 retries, and a reply not starting
                // with this ID counts as a different device answering.
                var response = await ExceptionUtil.Retry(2, async () => await TransactDataFrame(new TransactSettings(timeout)));
                if (!response.StartsWith(DeviceID)) { return false; }
                // After a pause, a register read confirms the device really responds to commands;
                // any exception means it does not exist.
                await Task.Delay(25);
                await Registers.Read.Run(Register.DataFrameConfiguration);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Exists for Equals but logical instead of reference equality. As some device usages may cause each device to have different
        /// commands, they are considered to be similar if the id and connection match.
        /// </summary>
        public bool Similar(IDevice other) => StructuralUtil.TypedStructure(this).Equals(StructuralUtil.TypedStructure(other));

        /// <summary>
        /// Every device hashes to 0, which stays consistent with Similar at the cost of putting all
        /// devices in one hash bucket.
        /// </summary>
        public int SimilarHashCode() => 0;

        /// <summary>
        /// Runs the body, reporting any exception as a polling error.
        /// </summary>
        private async Task TryAsync(Func<Task> body) {
            try {
                await body();
            } catch (Exception ex) {
                _PollingStatus.OnNext(new DevicePollingError(this, ex));
            }
        }

        /// <summary>
        /// Representing a property of the Changes API.
        /// </summary>
        public Changes Changes =>
            (new Changes().With(IsConnectedChanges)).With(NameChanges).With(DeviceIDChanges).With(
                ConnectionChanges).With(CommandPoller.Changes.All()).With(PollingRateChanges).With(ManufactureInfo.Read.Results);

        public DeviceType Type => DeviceType.Cyvira;
        /// <summary>
        /// Two devices compare as similar when their ID and connection match.
        /// </summary>
        public object Structure => (DeviceID, Connection);
    }
}
