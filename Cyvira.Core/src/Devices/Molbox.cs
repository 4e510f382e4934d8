/*
 * Drives a device over a text Connection: each query sends a command through TransactCheck, which
 * throws when the reply carries an ERR# code, and parses the reply into a value. A Looper built in
 * the constructor reads MassFlow at PollingRate, pushes a success or error status into a replayed
 * stream and keeps the connected flag current. Start, stop and pause all run through one
 * AsyncQueue, so those calls take effect one at a time. The calibration methods bundle control,
 * read and zero steps as delegates and hand them to the Calibration helpers, pairing each DUT
 * reading with a reading from this device.
 */
using Cyvira.Core.Commands;
using Cyvira.Core.Data;
using Cyvira.Core.Data.Calibration;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Sprache;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using static Cyvira.Core.Util.Lambda;

namespace Cyvira.Core.Devices
{
    /// <summary>
    /// Structure returns only the Connection, so name and polling rate play no part in the
    /// structural identity of an instance.
    /// </summary>
    public class Molbox : StructuralSimilar<Molbox>, IChange
    {
        // User Input State

        private readonly Signal<Option<string>> _Name;
        private readonly Signal<Connection> _Connection;
        private readonly Signal<TimeSpan> _PollingRate;

        // Listenable Values

        private readonly ReplaySubject<MolboxPollingStatus> _PollingStatus = new ReplaySubject<MolboxPollingStatus>(1);
        /// <summary>
        /// Starts false and becomes true only after the first successful poll.
        /// </summary>
        private readonly Signal<bool> _IsConnected = SignalUtil.Signal(false);

        // Background Tasks

        private readonly Looper CommandPoller;

        // Private Members

        private readonly AsyncQueue Queue = new AsyncQueue();

        // Lifetime

        public Changes Changes
        {
            // Merges the name, connection, poller and polling-rate change streams into a single
            // Changes value.
            get => new Changes()
                .With(NameChanges)
                .With(ConnectionChanges)
                .With(CommandPoller.Changes.All())
                .With(PollingRateChanges);
        }

        // Events

        public IObservable<MolboxPollingStatus> PollingStatus => _PollingStatus.OnTaskPool();

        // Polling Control

        public bool IsPolling => CommandPoller.Running;

        // Connectedness Status

        public bool IsConnected => _IsConnected.Value;
        public IObservable<bool> IsConnectedChanges => _IsConnected.Values;

        // Commands

        public Query<string> SerialNumber { get; }
        public Query<MolboxInfo> Info { get; }
        public Query<string> Gas { get; }
        public Query<string> MassFlowUnit { get; }
        public Query<string> STP { get; }
        public Query<Double> MassFlow { get; }

        // Convenience Properties

        public bool HasCustomName => _Name.Value.HasValue(out var _);
        /// <summary>
        /// Falls back in order: the custom name, then model and serial number once Info has a
        /// result, then the connection's name.
        /// </summary>
        public string NameOrDefault => Name.HasValue(out var name) ? name : (Info.Result.HasValue(out var info) ? $"(Molbox) {info.Model} (SN {info.SerialNumber})" : $"(Molbox) {Connection.Name}");

        // Basic Properties

        public Option<string> Name
        {
            get => _Name.Value;
            set => _Name.Value = value;
        }
        public IObservable<Option<string>> NameChanges => _Name.Values;

        public Connection Connection
        {
            get => _Connection.Value;
            set => _Connection.Value = value;
        }
        public IObservable<Connection> ConnectionChanges => _Connection.Values.WithChanges();

        public override object Structure => Connection;

        public TimeSpan PollingRate
        {
            get => _PollingRate.Value;
            set
            {
                _PollingRate.Value = value;
                // Also pushed to the poller so it uses the same rate as the stored value.
                CommandPoller.Rate = value;
            }
        }
        public IObservable<TimeSpan> PollingRateChanges => _PollingRate.Values;

        // Construction

        public Molbox(Option<string> name, Connection connection, Option<TimeSpan> pollingRate = default)
        {
            _Name = SignalUtil.Signal(name);
            _Connection = SignalUtil.Signal(connection);
            // When no rate is given, polling defaults to every 100 ms.
            _PollingRate = SignalUtil.Signal(pollingRate.Or(() => TimeSpan.FromMilliseconds(100)));

            // Reads characters up to a comma and consumes the comma if present; repeated with
            // Many, "a,b,c,d" yields a, b, c and d.
            var tokenParser = from token in Parse.AnyChar.Except(Parse.Char(',')).Many().Text()
                              from comma in ParseUtil.Option(Parse.Char(','))
                              select token;

            SerialNumber = new Query<string>(async () => (await TransactCheck("SN")).Trim());
            Info = new Query<MolboxInfo>(async () =>
            {
                var response = await TransactCheck("*IDN");
                var tokens = tokenParser.Many().Parse(response).ToList();
                // With five tokens t0..t4, the values used are t1, t2 and t4; the first token is
                // never used.
                if (tokens.Count < 4) throw new Exception("Expected at least 4 tokens.");
                return new MolboxInfo(tokens[1], tokens[2], tokens.Last());
            });
            Gas = new Query<string>(async () => (await TransactCheck("GAS")).Trim());
            MassFlowUnit = new Query<string>(async () => (await TransactCheck("FUNIT")).Trim());
            // The reply to UTEMP is trimmed and ", 1 ATM" is appended to it.
            STP = new Query<string>(async () => (await TransactCheck("UTEMP")).Trim() + ", 1 ATM");
            MassFlow = new Query<Double>(async () =>
            {
                // Expects three visible tokens and keeps only the middle one as a double; a reply
                // such as "x 12.5 y" yields 12.5.
                var parser
                    = from _1 in ParseUtil.VisibleString.VisibleToken()
                      from value in ParseUtil.Double.VisibleToken()
                      from _2 in ParseUtil.VisibleString.VisibleToken()
                      select value;

                var response = await TransactCheck("FR");
                return parser.Parse(response);
            });

            // Counts consecutive failed polls; the loop closure captures it, so it persists across
            // iterations.
            int errorCount = 0;
            CommandPoller = new Looper(async (token) =>
            {
                try
                {
                    await MassFlow.Run(3);
                    _PollingStatus.OnNext(new MolboxPollingSuccess(this));
                    // The connected flag is written here only on the first success or when
                    // recovering from one or more failures, so steady success leaves it unchanged.
                    if (errorCount > 0 || !_IsConnected.Value)
                    {
                        errorCount = 0;
                        _IsConnected.Value = true;
                    }
                }
                catch (Exception e)
                {
                    _PollingStatus.OnNext(new MolboxPollingError(this, e));
                    // The connected flag drops only on the first failure of a streak, so repeated
                    // failures do not raise repeated false changes.
                    if (errorCount == 0) _IsConnected.Value = false;
                    errorCount++;
                    // From the fifth consecutive failure on, each failed poll waits by probing
                    // Exists once a second until the device answers or the token is cancelled. The
                    // count resets only after a success, so every later failure also waits.
                    if (errorCount >= 5)
                    {
                        while (!token.IsCancellationRequested && !await Exists())
                            await Task.Delay(1000, token);
                    }
                }
            }, PollingRate);
        }

        // Background Tasks

        public async Task StartPolling()
        {
            // A failure to read Info is published as a polling error rather than thrown, so
            // polling still starts.
            await ReportErrors(async () =>
            {
                await Info.ResultOrRun();
            });
            await Queue.Run(CommandPoller.Start);
        }

        public async Task StopPolling()
            => await Queue.Run(CommandPoller.Stop);

        /// <summary>
        /// Stops the poller, runs body, and restarts in finally even if body throws; when not
        /// polling, body runs without touching the poller. The whole sequence holds the queue.
        /// </summary>
        public async Task PausePolling(Func<Task> body) => await Queue.Run(async () =>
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
            else await body();
        });

        /// <summary>
        /// Answers whether the device responds by attempting Abort through ExceptionUtil.Retry with
        /// a count of 3; any exception that escapes becomes false.
        /// </summary>
        public async Task<bool> Exists()
        {
            try
            {
                await ExceptionUtil.Retry<Unit>(3, async () =>
                {
                    await Abort();
                    return Unit.Default;
                });
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task Abort()
        {
            // The device must echo ABORT exactly (ignoring surrounding whitespace); an ERR# reply
            // already throws inside TransactCheck.
            var response = await TransactCheck("ABORT");
            if (response.Trim() != "ABORT") throw new Exception("Expected exactly 'ABORT'.");
        }

        // Calibration

        public IObservable<ToleranceCheckResult> ToleranceCheck(
            ToleranceCheckSettings settings, IDevice dut,
            Func<double, Task> manualControl, UnitOfMeasure molboxMassFlowUnit,
            IObserver<(CalStatus, string)> status, CancellationToken token = default)
        {
            // Each setpoint goes through Control with the settings' auto-control choice; readings
            // use the retrying concurrent read.
            Func<double, Task> control = async point => await Control(point, dut, settings.AutoControlDevice, settings.AutoControlWaitTime, manualControl, status, token);
            Func<Task<CalibrationReading>> readData = async () => await ReadDataConcurrentRetry(settings.IntegrationTime, molboxMassFlowUnit, dut, settings.AcceptableVariancePercent, status, token);
            Func<Task> zeroSetpoint = async () => await dut.Calibration.TryZeroSetpoint();

            return Commands.Calibration.ToleranceCheckHelper(
                settings, control, readData, zeroSetpoint,
                ImmutableList.ToImmutableList(new IDevice[] { dut }), token, dut);
        }

        public async Task<ToleranceCheckResult> SingleToleranceCheck(
            double point,
            ToleranceCheckSettings settings, IDevice dut,
            UnitOfMeasure molboxMassFlowUnit,
            IObserver<(CalStatus, string)> status,
            CancellationToken token = default)
        {
            Func<Task<CalibrationReading>> readData = async () => await ReadDataConcurrentRetry(settings.IntegrationTime, molboxMassFlowUnit, dut, settings.AcceptableVariancePercent, status, token);
            Func<Task> zeroSetpoint = async () => await dut.Calibration.TryZeroSetpoint();

            return await Commands.Calibration.SingleToleranceCheckHelper(
                point, settings, readData, zeroSetpoint,
                ImmutableList.ToImmutableList(new IDevice[] { dut }));
        }

        public async Task Calibrate(CalibrationSettings settings, IDevice dut,
            Func<double, Task> manualControl, UnitOfMeasure molboxMassFlowUnit,
            IObserver<(CalStatus, string)> status, CancellationToken token = default)
        {
            Func<double, Task> control = async point => await Control(point, dut, settings.AutoControlDevice, settings.AutoControlWaitTime, manualControl, status, token);
            // The flag selects between a read wrapped in RetryHelper and a single attempt.
            Func<bool, Task<CalibrationReading>> readData = async retry => retry
                ? await ReadDataConcurrentRetry(settings.IntegrationTime, molboxMassFlowUnit, dut, settings.AcceptableVariancePercent, status, token)
                : await ReadDataConcurrent(settings.IntegrationTime, molboxMassFlowUnit, dut, settings.AcceptableVariancePercent, token);
            // Zeroing and taring each wait ZeroDelay afterwards.
            Func<Task> zeroSetpoint = async () =>
            {
                await dut.Calibration.TryZeroSetpoint();
                await Task.Delay(settings.ZeroDelay);
            };

            await Commands.Calibration.CalibrateHelper(dut, control, readData, zeroSetpoint, status,
                ImmutableList.ToImmutableList(new IDevice[] { dut }), token,
                async () =>
                {
                    await dut.Calibration.Tare();
                    await Task.Delay(settings.ZeroDelay);
                }, settings.AutoControlPreferDUT);
        }

        public static async Task Control(double setpointPercentDUT,
            IDevice dut, bool auto, TimeSpan autoWait,
            Func<double, Task> manual, IObserver<(CalStatus, string)> status,
            CancellationToken token = default)
        {
            status.OnNext((CalStatus.Info, $"Changing setpoint to {setpointPercentDUT:0.#####}% (of DUT full scale)."));

            // A BASISDevice counts as controllable if its setpoint source is anything but
            // NoSetpoint; any other DUT is cast to Device and must report a control type whose
            // category is MassFlow. A DUT of neither type fails the cast.
            var hasControl = (dut is BASISDevice basisDevice)
                ? (await basisDevice.Control.ReadSetpointSource.Run(3)) != SetpointSource.NoSetpoint
                : ((await ((Device)dut).Control.ReadType.Run(3)).HasControl(out var controlType) && controlType.Category == Category.MassFlow);
            // Cancellation is checked after the control check and before any setpoint is written.
            token.ThrowIfCancellationRequested();

            if (auto)
            {
                if (hasControl)
                {
                    // The setpoint is written as percent of full scale, matching the percent the
                    // caller passed in.
                    if (dut is BASISDevice basisDevice2) await basisDevice2.Control.WriteReadSetpoint(new Reading(UnitOfMeasure.Percent_Full_Scale, UnitOfMeasure.Percent_Full_Scale, setpointPercentDUT));
                    else await ((Device)dut).Control.WriteReadSetpoint(new Reading(UnitOfMeasure.Percent_Full_Scale, UnitOfMeasure.Percent_Full_Scale, setpointPercentDUT));
                }
                else throw new Exception("Cannot control with DUT; device is not a mass flow controller.");
                status.OnNext((CalStatus.Info, $"Waiting for {autoWait.TotalSeconds} seconds..."));
                // The wait uses the token, so cancelling ends the settle time early with an
                // exception.
                await Task.Delay(autoWait, token);
            }
            else
            {
                // In manual mode the caller's delegate is responsible for reaching the setpoint.
                await manual(setpointPercentDUT);
            }
        }

        public async Task<CalibrationReading> ReadDataConcurrentRetry(TimeSpan range,
            UnitOfMeasure molboxMassFlowUnit, IDevice dut, double acceptableDUTVariancePercent,
            IObserver<(CalStatus, string)> status, CancellationToken token = default)
            => await Commands.Calibration.RetryHelper(status, async () => await ReadDataConcurrent(range, molboxMassFlowUnit, dut, acceptableDUTVariancePercent, token));

        public async Task<CalibrationReading> ReadDataConcurrent(TimeSpan range, UnitOfMeasure molboxMassFlowUnit,
            IDevice dut, double acceptableDUTVariancePercent, CancellationToken token = default)
        {
            // Both readings run at the same time over the same range; WhenAll returns results in
            // argument order, so index 0 is the DUT and index 1 is this device.
            var data = await Task.WhenAll(dut.Calibration.ReadData(range, token), ReadData(range, molboxMassFlowUnit, token));
            var dutData = data[0];
            var molboxData = data[1];
            // The DUT's full scale is read only after both readings have finished, and goes with
            // them into the CalibrationReading.
            var dutMassFlowScale = (dut is BASISDevice basisDevice)
                ? await basisDevice.Measurement.ReadMassFlowScale(default(Option<UnitOfMeasure>))
                : await ((Device)dut).Measurement.ReadMassFlowScale(default(Option<UnitOfMeasure>));
            return new CalibrationReading(CalStandard.Molbox, dutData, molboxData, dutMassFlowScale, acceptableDUTVariancePercent);
        }

        public async Task<CalibrationReading.Data> ReadData(
            TimeSpan range,
            UnitOfMeasure molboxMassFlowUnit,
            CancellationToken token = default)
        {
            // The averaging time is sent in whole seconds, truncated: a range of 2.9 s sends FA=2.
            await TransactCheck($"FA={(int)range.TotalSeconds}");
            string response;
            // Polls FRA every 50 ms until the reply no longer starts with BUSY; each FRA goes
            // through ExceptionUtil.Retry with a count of 3.
            do
            {
                await Task.Delay(50, token);
                response = await ExceptionUtil.Retry(3, async () => await TransactCheck("FRA"));
            } while (response.Trim().StartsWith("BUSY"));

            // Commas become spaces, and tokens that are not numbers are dropped. From "1.0, 2.0,
            // 3.0, 4.0" the data uses 3.0, 4.0 and 1.0, in that order; the second number is
            // ignored.
            var tokens = ParseUtil.VisibleString.VisibleToken().Many().Parse(response.Trim().Replace(",", " ")).Select(a => a.ParseDouble()).Somes().ToImmutableList();
            if (tokens.Count < 4) throw new Exception("Expected at least 4 numeric tokens from response (" + response + ").");

            return new CalibrationReading.Data((tokens[2], tokens[3], tokens[0]), molboxMassFlowUnit);
        }

        // Private

        /// <summary>
        /// Transact a line with the Molbox.
        /// Throws on communications or device error.
        /// </summary>
        private async Task<string> TransactCheck(string line)
        {
            // Transport failures propagate from Transact; device error replies are turned into
            // exceptions by CheckError.
            var result = await Connection.Transact(line);
            CheckError(result);
            return result;
        }

        private static void CheckError(string response)
        {
            // Matches only a reply starting with the token ERR# followed by an integer code, which
            // MolboxErrors turns into the exception message; TryParse lets every other reply pass
            // unchanged.
            var error = (from err in ParseUtil.Expected(ParseUtil.VisibleString.VisibleToken().Where(x => x == "ERR#"), "exactly 'ERR#'")
                         from code in ParseUtil.Int.VisibleToken()
                         select MolboxErrors.GetError(code)).TryParse(response);
            error.ToOption().IfSome(message => throw new Exception(message));
        }

        /// <summary>
        /// Swallows any exception from body and publishes it as a MolboxPollingError instead.
        /// </summary>
        private async Task ReportErrors(Func<Task> body)
        {
            try
            {
                await body();
            }
            catch (Exception e)
            {
                _PollingStatus.OnNext(new MolboxPollingError(this, e));
            }
        }
    }

    /// <summary>
    /// Base of the values published on PollingStatus; its structural identity is the device that
    /// produced it.
    /// </summary>
    public abstract class MolboxPollingStatus : Structural
    {
        public Molbox Molbox { get; }

        public override object Structure => Molbox;

        public MolboxPollingStatus(Molbox molbox)
        {
            Molbox = molbox;
        }
    }

    public class MolboxPollingSuccess : MolboxPollingStatus
    {
        public MolboxPollingSuccess(Molbox molbox) : base(molbox) { }
    }

    public class MolboxPollingError : MolboxPollingStatus
    {
        public Exception Error { get; }

        /// <summary>
        /// Includes the exception, so two errors from the same device differ when their exceptions
        /// differ.
        /// </summary>
        public override object Structure => (base.Structure, Error);

        public MolboxPollingError(Molbox molbox, Exception error) : base(molbox)
        {
            Error = error;
        }
    }
}
