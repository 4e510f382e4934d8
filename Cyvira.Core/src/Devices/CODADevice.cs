using System;
using System.Threading.Tasks;
using Cyvira.Core.Commands;
using Cyvira.Core.Commands.CODA;
using Cyvira.Core.Data;
using Cyvira.Core.Data.ControlOptimization;
using Cyvira.Core.Messaging;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using NLog;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Cyvira.Core.Devices
{
    using Control = Cyvira.Core.Commands.CODA.Control;
    using Flow = Cyvira.Core.Commands.CODA.Flow;
    using ManufactureInfo = Cyvira.Core.Commands.CODA.ManufactureInfo;
    using Measurement = Cyvira.Core.Commands.CODA.Measurement;
    using Registers = Cyvira.Core.Commands.CODA.Registers;
    using Tare = Cyvira.Core.Commands.CODA.Tare;
    using Totalizer = Cyvira.Core.Commands.CODA.Totalizer;

    /// <summary>
    /// All details and information about a CODA Device.
    /// </summary>
    /// <seealso cref="Cyvira.Core.Util.ISimilar{Cyvira.Core.Messaging.IDevice}" />
    /// <seealso cref="Cyvira.Core.Timing.IChange" />
    public class CODADevice : IDevice
    {

        #region Private Fields

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Replays only the last status, so a late subscriber immediately sees the most recent
        /// success or error.
        /// </summary>
        private readonly ReplaySubject<DevicePollingStatus> _PollingStatus = new ReplaySubject<DevicePollingStatus>(1);
        private bool InitiallyLoaded = false;
        /// <summary>
        /// Starts as false. The poller sets it true on the first success and changes it on failure
        /// transitions and on recovery after failures.
        /// </summary>
        private readonly Signal<bool> _IsConnected = SignalUtil.Signal(false);
        public bool UnitsNeedUpdate = false;
        private readonly Looper CommandPoller;
        private readonly Signal<Option<bool>> _ConsiderController;
        private readonly Signal<Option<string>> _Name;
        private readonly Signal<string> _DeviceID;
        private readonly Signal<Connection> _Connection;
        private readonly Signal<TimeSpan> _PollingRate;
        private IManufactureInfo _manufactureInfo;
        private IMeasurement _measurement;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the object describing all value changes (in observable form).
        /// </summary>
        /// <value>
        /// The changes.
        /// </value>
        public Changes Changes => new Changes()
                .With(this.IsConnectedChanges)
                .With(this.NameChanges)
                .With(this.DeviceIDChanges)
                .With(this.ConnectionChanges)
                .With(this.CommandPoller.Changes.All())
                .With(this.PollingRateChanges)
                .With(this.ManufactureInfo.Read.Results)
            ;

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public DeviceType Type => DeviceType.CODA;

        /// <summary>
        /// Gets the structure of the device, useful for equality comparisons, hash codes, etc.
        /// </summary>
        /// <value>
        /// The structure.
        /// </value>
        public object Structure => (this.Name, this.DeviceID, this.Connection);

        #endregion

        #region Control

        /// <summary>
        /// GCX-style configuration settings.
        /// </summary>
        /// <value>
        /// The configuration.
        /// </value>
        public Config Config { get; }

        /// <summary>
        /// Read and write gas configuration settings.
        /// </summary>
        /// <value>
        /// The gas.
        /// </value>
        public IGas Gas { get; }

        /// <summary>
        /// Explicit interface member that exposes the same Control object as the public property.
        /// </summary>
        IControl IDevice.Control => this.Control;
        /// <summary>
        /// Gets the data frame.
        /// </summary>
        /// <value>
        /// The data frame.
        /// </value>
        public IDataFrame DataFrame { get; }

        /// <summary>
        /// Gets the measurement.
        /// </summary>
        /// <value>
        /// The measurement.
        /// </value>
        IMeasurement IDevice.Measurement => this._measurement;

        /// <summary>
        /// Gets the control commands.
        /// </summary>
        /// <value>
        /// The control.
        /// </value>
        public Control Control { get; }

        /// <summary>
        /// Gets the flow register commands.
        /// </summary>
        /// <value>
        /// The flow.
        /// </value>
        public Flow Flow { get; }

        /// <summary>
        /// Gets the manufacture info commands.
        /// </summary>
        /// <value>
        /// The manufacture information.
        /// </value>
        public ManufactureInfo ManufactureInfo { get; }

        /// <summary>
        /// Gets the stp commands as defined by the &qout;S&qout; command in the device's communication protocol.
        /// </summary>
        /// <value>
        /// The stp.
        /// </value>
        public ISTP STP { get; }

        /// <summary>
        /// Gets the measurement registers.
        /// </summary>
        /// <value>
        /// The measurement.
        /// </value>
        public Measurement Measurement { get; }

        /// <summary>
        /// Gets the registers commands.
        /// </summary>
        /// <value>
        /// The registers.
        /// </value>
        public Registers Registers { get; }

        /// <summary>
        /// Gets the tare commands.
        /// </summary>
        /// <value>
        /// The tare.
        /// </value>
        public Tare Tare { get; }

        /// <summary>
        /// Gets the totalizer registers and data frame.
        /// </summary>
        /// <value>
        /// The totalizer.
        /// </value>
        public Totalizer Totalizer { get; }

        /// <summary>
        /// Gets the measurement units.
        /// </summary>
        /// <value>
        /// The units.
        /// </value>
        public Units Units { get; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CODADevice"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="deviceID">The device identifier.</param>
        /// <param name="connection">The connection.</param>
        /// <param name="pollingRate">The polling rate.</param>
        /// <param name="config">The configuration.</param>
        /// <param name="units">The units.</param>
        /// <param name="considerController">Whether the device should be included in CODA Controller system control</param>
        public CODADevice(Option<string> name, string deviceID, Connection connection,
            Option<TimeSpan> pollingRate = default,
            Option<Config> config = default,
            Option<Units> units = default,
            Option<bool> considerController = default)
        {
            this._Name = name.Signal();
            this._DeviceID = deviceID.Signal();
            // The Modbus slave address comes from the numeric ID. This throws if deviceID is not a
            // whole number from 0 to 255, for example "300" or "A1". Setting DeviceID later does
            // not update this address.
            this.AddressFromID = byte.Parse(deviceID);
            this._Connection = connection.Signal();
            // The default poll interval is 150 ms. The same Signal value is passed to the Looper
            // below as its rate.
            this._PollingRate = pollingRate.Or(() => TimeSpan.FromMilliseconds(150)).Signal();
            this._ConsiderController = considerController.Signal();
            // Without a supplied config, a fresh default Config is used. The command groups below
            // receive this instance and are created before the poller exists.
            this.Config = config.Or(() => new Config());
            this.Control = new Control(this);
            this.Flow = new Flow(this);
            this.ManufactureInfo = new ManufactureInfo(this);
            this.Measurement = new Measurement(this);
            this._manufactureInfo = new Commands.ManufactureInfo(this);
            this._measurement = this.Measurement;
            this.Registers = new Registers(this);
            this.Tare = new Tare(this);
            this.Totalizer = new Totalizer(this);
            this.Units = new Units(this);

            // Only the five display-unit choices are copied from the supplied Units. The device's
            // own Units object is kept because it was built around this instance.
            if (units.HasValue(out var units2))
            {
                this.Units.DisplayUnits_Mass = units2.DisplayUnits_Mass;
                this.Units.DisplayUnits_Temp = units2.DisplayUnits_Temp;
                this.Units.DisplayUnits_TotalMass = units2.DisplayUnits_TotalMass;
                this.Units.DisplayUnits_TotalVol = units2.DisplayUnits_TotalVol;
                this.Units.DisplayUnits_Volumetric = units2.DisplayUnits_Volumetric;
            }
            int errorCount = 0;
            // Poller body, run once per PollingRate tick. errorCount is captured by this closure
            // and counts consecutive failed ticks. The first failure sets IsConnected to false,
            // and the first success, or the first after any failure, sets it to true and resets
            // the count.
            this.CommandPoller = new Looper(async token =>
                {
                    try
                    {
                        // The flag is set before GetDeviceInfo is awaited, so the start-up reads
                        // run only once per instance, even if they throw or the poller is stopped
                        // and restarted.
                        if (!this.InitiallyLoaded)
                        {
                            Logger.Info("Polling started on CODA Device {deviceID}", this.DeviceID);
                            this.InitiallyLoaded = true;
                            await this.GetDeviceInfo();
                        }
                        // Runs on every tick, including the first one right after GetDeviceInfo. A
                        // throw here counts as a failed tick.
                        await this.Measurement.ReadAll.Run();
                        this._PollingStatus.OnNext(new DevicePollingSuccess(this));
                        if (errorCount > 0 || !_IsConnected.Value)
                        {
                            errorCount = 0;
                            _IsConnected.Value = true;
                        }
                    }
                    catch (Exception e)
                    {
                        this._PollingStatus.OnNext(new DevicePollingError(this, e));
                        // The check on errorCount == 0 means IsConnected is written only on the
                        // transition into failure, not again on every later failed tick.
                        if (errorCount == 0) _IsConnected.Value = false;
                        errorCount++;
                        // From the fifth consecutive failure onward, this tick blocks and probes
                        // the device once per second until it answers or the poller is cancelled.
                        // errorCount is not reset here, so every later failure probes straight
                        // away until a successful ReadAll brings the count back to zero.
                        if (errorCount >= 5)
                        {
                            // Task.Delay with the token throws on cancellation. That exception is
                            // raised inside the catch block, so it leaves the poller body instead
                            // of being reported as a polling error.
                            while (!token.IsCancellationRequested && !await this.Exists())
                                await Task.Delay(1000, token);
                        }
                    }
                },
                this.PollingRate);
        }

        #endregion

        #region Polling

        /// <summary>
        /// Reads basic device information.
        /// </summary>
        /// <returns></returns>
        public async Task GetDeviceInfo()
        {
            // Each start-up read has its own try/catch, so a failed step is logged and the
            // remaining steps still run. Nothing is rethrown to the poller.
            try
            {
                Logger.Info("Reading initial full scale range for CODA Device {deviceID}", this.DeviceID);
                // ResultOrRun is used here, unlike the other steps, so a full-scale value that is
                // already held is reused rather than read again.
                await this.Flow.ReadFullScale.ResultOrRun();
            }
            catch (Exception e)
            {
                Logger.Error(e,
                    "Error encountered reading initial full scale range for CODA Device {deviceID}", this.DeviceID);
            }

            try
            {
                Logger.Info("Reading initial manufacturer info for CODA Device {deviceID}", this.DeviceID);
                await this.ManufactureInfo.Read.Run();
            }
            catch (Exception e)
            {
                Logger.Error(e,
                    "Error encountered reading initial manufacturer info for CODA Device {deviceID}", this.DeviceID);
            }

            try
            {
                Logger.Info("Reading initial measurements for CODA Device {deviceID}", this.DeviceID);
                await this.Measurement.ReadAllInitial.Run();
            }
            catch (Exception e)
            {
                Logger.Error(e,
                    "Error encountered reading initial measurements for CODA Device {deviceID}", this.DeviceID);
            }

            try
            {
                Logger.Info("Reading initial setpoint for CODA Device {deviceID}", this.DeviceID);
                await this.Control.ReadSetpoint.Run();
            }
            catch (Exception e)
            {
                Logger.Error(e,
                    "Error encountered reading initial setpoint for CODA Device {deviceID}", this.DeviceID);
            }

            try
            {
                Logger.Info("Reading controller type for CODA Device {deviceID}", this.DeviceID);
                await this.Control.ReadSetpoint.Run();
            }
            catch (Exception e)
            {
                Logger.Error(e,
                    "Error encountered reading initial setpoint for CODA Device {deviceID}", this.DeviceID);
            }
            try
            {
                Logger.Info("Reading totalizer type for CODA Device {deviceID}", this.DeviceID);
                await this.Totalizer.ReadType.Run();
            }
            catch (Exception e)
            {
                Logger.Error(e,
                    "Error encountered reading initial setpoint for CODA Device {deviceID}", this.DeviceID);
            }
        }


        /// <summary>
        /// Refreshes all read commands in the device.
        /// </summary>
        /// <returns></returns>
        public async Task Refresh()
        {
            // Refreshes run in sequence. An exception from one stops the later ones and propagates
            // to the caller.
            await this.ManufactureInfo.Refresh();
            await this.Registers.Refresh();
            await this.Control.Refresh();
            await this.Flow.Refresh();
        }

        /// <summary>
        /// Reads the binary status of the device.
        /// </summary>
        /// <returns></returns>
        public async Task Status()
        {
            // Register 1201 maps to Modbus offset 1200. The decoded value is not returned from
            // this method.
            await this.ReadBinary(1201);
        }

        /// <summary>
        /// Starts polling.
        /// </summary>
        /// <returns></returns>
        public async Task StartPolling(bool readInfo = true)
        {
            // readInfo lets callers skip the manufacture-info read. When it is run, it is given 1
            // second, and any failure is only reported through RunReportingErrors.
            if(readInfo) 
            {
                Logger.Info(
                    "Reading manufacture info from CODA Device {deviceID}, polling not yet started", this.DeviceID);
                await RunReportingErrors(async () => await this.ManufactureInfo.Read.ResultOrRun(TimeSpan.FromSeconds(1)));
            }
            Logger.Info(
                "Starting polling on CODA Device {deviceID} with connection {conn}", this.DeviceID,
                this.Connection.Name);
            this.CommandPoller.Start();
        }

        /// <summary>
        /// Pauses the polling.
        /// </summary>
        /// <returns></returns>
        public async Task PausePolling(Func<Task> body)
        {
            // The poller is restarted only if it was running on entry. The finally block restarts
            // it even when Stop or body throws. When polling is off, body runs without touching
            // the poller.
            if (this.IsPolling)
                try
                {
                    await this.CommandPoller.Stop();
                    await body();
                }
                finally
                {
                    this.CommandPoller.Start();
                }
            else
                await body();
        }

        /// <summary>
        /// Stops polling.
        /// </summary>
        /// <returns></returns>
        public async Task StopPolling()
        {
            // Stops the Looper. InitiallyLoaded stays true, so a later start skips the start-up
            // reads.
            await this.CommandPoller.Stop();
        }

        #endregion

        #region Control

        /// <summary>
        /// Gets the calibration.
        /// </summary>
        /// <value>
        /// The calibration.
        /// </value>
        public ICalibration Calibration { get; }
        IManufactureInfo IDevice.ManufactureInfo => this._manufactureInfo;

        /// <summary>
        /// Reads an int from a given register
        /// </summary>
        /// <param name="registerAddress">The register address.</param>
        /// <returns></returns>
        public async Task<int> ReadInteger(int registerAddress) =>
            await ((ModbusConnection)this.Connection).ReadInteger(this.AddressFromID, (ushort)(registerAddress - 1));

        /// <summary>
        /// Reads the binary from a given register.
        /// </summary>
        /// <param name="registerAddress">The register address.</param>
        /// <returns></returns>
        public async Task<string[]> ReadBinary(int registerAddress) =>
            await ((ModbusConnection)this.Connection).ReadBinary(this.AddressFromID, (ushort)(registerAddress - 1));

        /// <summary>
        /// Reads a float from a given register.
        /// </summary>
        /// <param name="registerAddress">The register address.</param>
        /// <returns></returns>
        public async Task<float> ReadFloat(int registerAddress) =>
            await ((ModbusConnection)this.Connection).ReadFloat(this.AddressFromID, (ushort)(registerAddress - 1));

        /// <summary>
        /// Reads floats given a register number and number of points to read
        /// </summary>
        /// <param name="registerAddress">The register address.</param>
        /// <param name="numOfPoints">The number of points.</param>
        /// <returns></returns>
        public async Task<ImmutableArray<float>> ReadFloats(int registerAddress, int numOfPoints) =>
            await ((ModbusConnection)this.Connection).ReadFloats(this.AddressFromID, (ushort)(registerAddress - 1), (ushort)numOfPoints);

        /// <summary>
        /// Reads from a given register.
        /// </summary>
        /// <param name="registerAddress">The register address.</param>
        /// <returns></returns>
        public async Task<ushort[]> Read(int registerAddress) =>
            await ((ModbusConnection)this.Connection).Read(this.AddressFromID, (ushort)(registerAddress - 1), 1);

        /// <summary>
        /// Reads numOfPoints from a given register.
        /// </summary>
        /// <param name="registerAddress">The register address.</param>
        /// <param name="numOfPoints">The number of points to read.</param>
        /// <returns></returns>
        public async Task<ushort[]> Read(int registerAddress, int numOfPoints) =>
            await ((ModbusConnection)this.Connection).Read(this.AddressFromID, (ushort)(registerAddress - 1), (ushort)numOfPoints);

        /// <summary>
        /// Writes to a given register number.
        /// </summary>
        /// <param name="registerAddress">The register address.</param>
        /// <param name="newValue">The new value.</param>
        /// <returns></returns>
        public async Task Write(int registerAddress, int newValue) =>
            await ((ModbusConnection)this.Connection).Write(this.AddressFromID, (ushort)(registerAddress - 1), new[] { (ushort)newValue });

        /// <summary>
        /// Writes to a given register number.
        /// </summary>
        /// <param name="registerAddress">The register address.</param>
        /// <param name="newValue">The new value.</param>
        /// <returns></returns>
        public async Task Write(int registerAddress, ushort newValue) =>
            await ((ModbusConnection)this.Connection).Write(this.AddressFromID, (ushort)(registerAddress - 1), new[] { newValue });

        /// <summary>
        /// Writes floats to a given register.
        /// </summary>
        /// <param name="registerAddress">The register address.</param>
        /// <param name="newValue">The new value.</param>
        /// <returns></returns>
        public async Task WriteFloat(int registerAddress, float newValue) =>
            await ((ModbusConnection)this.Connection).WriteFloat(this.AddressFromID, (ushort)(registerAddress - 1), newValue);
        /// <summary>
        /// Writes floats to a given register.
        /// </summary>
        /// <param name="registerAddress">The register address.</param>
        /// <param name="newValue">The new value.</param>
        /// <returns></returns>
        public async Task WriteFloatNoReverse(int registerAddress, float newValue) =>
            await ((ModbusConnection)this.Connection).WriteFloatNoReverse(this.AddressFromID, (ushort)(registerAddress - 1), newValue);

        /// <summary>
        /// Sends a special command, typical command used for things like tare and power cycle.
        /// </summary>
        /// <param name="commandID">The command identifier.</param>
        /// <param name="commandArgument">The command argument.</param>
        /// <returns></returns>
        public async Task SpecialCommand(int commandID, int commandArgument) =>
            await ((ModbusConnection)this.Connection).Write(this.AddressFromID, 999, new[] { (ushort)commandID, (ushort)commandArgument });

        /// <summary>
        /// Returns whether the device exists or not, by attempting to read from the device.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Exists() =>
            await ((ModbusConnection)this.Connection).Exists(this.AddressFromID, 2052);

        #endregion

        #region Signal Properties

        /// <summary>
        /// Gets a value indicating whether this instance is polling.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is polling; otherwise, <c>false</c>.
        /// </value>
        public bool IsPolling => this.CommandPoller.Running;

        /// <summary>
        /// Gets the polling status.
        /// </summary>
        /// <value>
        /// The polling status.
        /// </value>
        public IObservable<DevicePollingStatus> PollingStatus => this._PollingStatus.OnTaskPool();

        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is connected; otherwise, <c>false</c>.
        /// </value>
        public bool IsConnected => this._IsConnected.Value;
        /// <summary>
        /// Gets an observable representing when <see cref="IsConnected"/> changes.
        /// </summary>
        /// <value>
        /// The is connected changes.
        /// </value>
        public IObservable<bool> IsConnectedChanges => this._IsConnected.Values;

        /// <summary>
        /// Gets a value indicating whether this instance has a custom name.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has a custom name.; otherwise, <c>false</c>.
        /// </value>
        public bool HasCustomName => this._Name.Value.HasValue(out _);
        /// <summary>
        /// Gets the name or a default name if <see cref="Name"/> has no value.
        /// </summary>
        /// <value>
        /// The name or default.
        /// </value>
        public string NameOrDefault => this.Name.HasValue(out var value) ? value : $"CODA ({this.DeviceID}) {this.Connection.Name}";

        /// <summary>
        /// Gets or sets whether the device should be included in CODA Controller system control.
        /// </summary>
        /// <value>
        /// Whether the device should be included or not.
        /// </value>
        public Option<bool> ConsiderController
        {
            get => this._ConsiderController.Value;
            set => this._ConsiderController.Value = value;
        }
        /// <summary>
        /// Gets an observable representing changes to <see cref="ConsiderController"/>.
        /// </summary>
        /// <value>
        /// The consider controller changes.
        /// </value>
        public IObservable<Option<bool>> ConsiderControllerChanges => this._ConsiderController.Values;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public Option<string> Name
        {
            get => this._Name.Value;
            set => this._Name.Value = value;
        }
        /// <summary>
        /// Gets an observable representing changes to <see cref="Name"/>.
        /// </summary>
        /// <value>
        /// The name changes.
        /// </value>
        public IObservable<Option<string>> NameChanges => this._Name.Values;

        /// <summary>
        /// Gets or sets the Device Address.
        /// </summary>
        public byte AddressFromID { get; set; }

        /// <summary>
        /// Gets or sets the device identifier.
        /// </summary>
        /// <value>
        /// The device identifier.
        /// </value>
        public string DeviceID
        {
            get => this._DeviceID.Value;
            set => this._DeviceID.Value = value;
        }
        /// <summary>
        /// Gets an observable representing changes to <see cref="DeviceID"/>.
        /// </summary>
        /// <value>
        /// The device identifier changes.
        /// </value>
        public IObservable<string> DeviceIDChanges => this._DeviceID.Values;

        /// <summary>
        /// Gets or sets the connection.
        /// </summary>
        /// <value>
        /// The connection.
        /// </value>
        public Connection Connection
        {
            get => this._Connection.Value;
            set => this._Connection.Value = value;
        }
        /// <summary>
        /// Gets an observable representing changes to <see cref="Connection"/>.
        /// </summary>
        /// <value>
        /// The connection changes.
        /// </value>
        public IObservable<Connection> ConnectionChanges => this._Connection.Values;

        /// <summary>
        /// Gets or sets the polling rate.
        /// </summary>
        /// <value>
        /// The polling rate.
        /// </value>
        public TimeSpan PollingRate
        {
            get => this._PollingRate.Value;
            // The Looper's rate is updated too, so a change takes effect on the poller and is also
            // published on PollingRateChanges.
            set
            {
                this._PollingRate.Value = value;
                this.CommandPoller.Rate = value;
            }
        }

        #endregion

        #region Data Frame

        /// <summary>
        /// Transacts (sends commands and reads responses) with the device.
        /// </summary>
        /// <param name="line">The line.</param>
        /// <param name="settings">The settings.</param>
        /// <returns></returns>
        public async Task<string> Transact(string line, Option<TransactSettings> settings = default) =>
            await Task.FromResult(string.Empty);

        /// <summary>
        /// Transacts with the data frame.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <returns></returns>
        public async Task<string> TransactDataFrame(Option<TransactSettings> settings = default) =>
            await Task.FromResult(string.Empty);

        /// <summary>
        /// Transact Clear
        /// </summary>
        /// <returns></returns>
        public async Task TransactClear() => await Task.Run(() => Task.CompletedTask);

        /// <summary>
        /// Transact Table
        /// </summary>
        /// <param name="line">The line.</param>
        /// <param name="settings">The settings.</param>
        /// <returns></returns>
        public IObservable<string> TransactTable(string line, Option<TransactSettings> settings = default) =>
            Observable.FromAsync(x => Task.FromResult(string.Empty));

        /// <summary>
        /// Transact Table All
        /// </summary>
        /// <param name="line">The line.</param>
        /// <param name="settings">The settings.</param>
        /// <returns></returns>
        public async Task<ImmutableList<string>> TransactTableAll(string line, Option<TransactSettings> settings = default) =>
            await Task.FromResult(new[] { string.Empty }.ToImmutableList());

        /// <summary>
        /// Both histories start empty and are replaced whole through their setters, because
        /// ImmutableList is never changed in place.
        /// </summary>
        public ImmutableList<OptimizationResult> OptimizationHistory { get; set; } = ImmutableList<OptimizationResult>.Empty;
        public ImmutableList<ResponseAnalysisResult> ResponseAnalysisHistory { get; set; } = ImmutableList<ResponseAnalysisResult>.Empty;

        #endregion

        #region Changes

        /// <summary>
        /// Gets an observable representing changes to <see cref="PollingRate"/>.
        /// </summary>
        /// <value>
        /// The polling rate changes.
        /// </value>
        public IObservable<TimeSpan> PollingRateChanges => this._PollingRate.Values;

        #endregion

        #region Structural

        /// <summary>
        /// Determines whether the specified <see cref="CODADevice" /> is similar.
        /// </summary>
        /// <param name="other">The other.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="CODADevice" /> is similar; otherwise, <c>false</c>.
        /// </returns>
        public bool Similar(IDevice other) => this.TypedStructure().Equals(other.TypedStructure());
        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public int SimilarHashCode() => 0;

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs a body and turns any exception into a log entry plus a DevicePollingError on the
        /// polling-status stream, so the caller carries on. StartPolling relies on this so that a
        /// failed start-up read cannot stop polling from starting.
        /// </summary>
        private async Task RunReportingErrors(Func<Task> body)
        {
            try
            {
                await body();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Polling error encountered on CODA Device {deviceID}", this.DeviceID);
                this._PollingStatus.OnNext(new DevicePollingError(this, e));
            }
        }

        #endregion
    }
}
