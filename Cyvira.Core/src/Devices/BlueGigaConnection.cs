/*
 * Runs a text command-and-reply link to a BLE device over a custom GATT service. EnsureOpenCore
 * connects by DeviceID, finds the device's services and characteristics, and stores them in Info.
 * It also builds a BLELineBuffer over the notify/write characteristics. WriteLineCore splits
 * outgoing text into 20-character chunks, one per characteristic, and ReadLineCore reads reply
 * lines from the buffer. Transact, TransactTable and Update pass their work to Queue. Failures are
 * published on OnError and also thrown.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Services;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Option = Cyvira.Core.Util.Option;

namespace Cyvira.Core.Devices
{
    public class BlueGigaConnection : BLEConnection
    {
        public static readonly Guid ServiceID = Guid.Parse("C5E69884-105C-41A2-AB07-ECD590E24814");
        public static readonly Guid IndexDescriptorID = Guid.Parse("621E740C-7C14-4749-B243-9F43BB660542");
        public static readonly Guid AckCharacteristicID = Guid.Parse("AE529FD8-9D96-4C33-D4C6-489D61DD7A25");
        /// <summary>
        /// Outgoing chunks go to these characteristics in the order the device reports them, one
        /// chunk each, so their count caps the length of one write.
        /// </summary>
        public static readonly Guid[] NotifyWriteCharacteristics = new[]
        {
            Guid.Parse("AEAFDF8B-33BC-4920-A092-1A1E4840E200"),
            Guid.Parse("AEAFDF8B-33BC-4920-A092-1A1E4840E201"),
            Guid.Parse("AEAFDF8B-33BC-4920-A092-1A1E4840E202"),
            Guid.Parse("AEAFDF8B-33BC-4920-A092-1A1E4840E203"),
            Guid.Parse("AEAFDF8B-33BC-4920-A092-1A1E4840E204"),
            Guid.Parse("AEAFDF8B-33BC-4920-A092-1A1E4840E205"),
            Guid.Parse("AEAFDF8B-33BC-4920-A092-1A1E4840E206"),
            Guid.Parse("AEAFDF8B-33BC-4920-A092-1A1E4840E207"),
        };

        /// <summary>
        /// Options left as None fall back to DefaultNewLine and a one-second timeout.
        /// TimeoutWithOverride starts equal to that timeout, so reads use it until a transaction
        /// overrides it.
        /// </summary>
        public BlueGigaConnection(
            string deviceID,
            Option<string> newLine = default(Option<string>),
            Option<TimeSpan> timeout = default(Option<TimeSpan>))
        {
            _isConnecting = new Signal<bool>(false);
            _DeviceID = deviceID.Signal();
            _NewLine = newLine.Or(() => DefaultNewLine).Signal();
            _Timeout = timeout.Or(() => TimeSpan.FromSeconds(1)).Signal();

            TimeoutWithOverride = Timeout;
        }

        /// <summary>
        /// Restarted each time TransactTable has connected, just before it writes its command.
        /// </summary>
        private Stopwatch TransactionTimer { get; } = new Stopwatch();

        private readonly Subject<Exception> _OnError = new Subject<Exception>();

        /// <summary>
        /// Holds the connected device with its discovered services and characteristics. It is None
        /// until EnsureOpenCore first gets that far.
        /// </summary>
        private readonly Signal<Option<BLEInfo>> Info = Option<BLEInfo>.None.Signal();

        /// <summary>
        /// Merges the device ID, newline and timeout change streams.
        /// </summary>
        public override Changes Changes =>
            new Changes().With(DeviceIDChanges).With(NewLineChanges).With(TimeoutChanges);

        /// <summary>
        /// Goes through CloseCore, which does nothing if no connection was ever made.
        /// </summary>
        public void Dispose()
        {
            CloseCore();
        }

        /// <summary>
        /// Replaced on every successful connect. It is null before the first one, and ReadCurrent
        /// and ReadLineCore then give no data.
        /// </summary>
        private BLELineBuffer Buffer { get; set; }

        private readonly Signal<string> _DeviceID;

        public string DeviceID
        {
            get => _DeviceID.Value;
            set => _DeviceID.Value = value;
        }

        protected string ReadCurrent()
        {
            return Buffer?.ReadExisting();
        }

        public IObservable<string> DeviceIDChanges => _DeviceID.Values;

        /// <summary>
        /// The substring length works out to 5, so this shows the last five characters of DeviceID,
        /// which must be at least five long. The name part reads "BLE Device" until a connection
        /// supplies the device name.
        /// </summary>
        public override string Name =>
            $"{BLEName.Or(() => "BLE Device")} ({DeviceID.Substring(DeviceID.Length - 5, DeviceID.Length - (DeviceID.Length - 5))})";

        public Option<string> BLEName
        {
            get => Info.Value.Map(x => x.Device.Name);
        }

        private readonly Signal<string> _NewLine;

        public override string NewLine => _NewLine.Value;

        public IObservable<string> NewLineChanges => _NewLine.Values;

        private readonly Signal<TimeSpan> _Timeout;

        public override TimeSpan Timeout => _Timeout.Value;

        public IObservable<TimeSpan> TimeoutChanges => _Timeout.Values;

        public IObservable<Exception> OnError => _OnError.AsObservable();

        private readonly Signal<bool> _isConnecting;
        public IObservable<bool> IsConnectingChanged => _isConnecting.Values;

        public bool IsConnecting => _isConnecting.Value;

        /// <summary>
        /// Identifies the configuration by the base structure plus the device ID.
        /// </summary>
        public override object Structure => (base.Structure, DeviceID);

        /// <summary>
        /// This is the value ReadLineCore waits with. It equals Timeout except while a
        /// transaction's OverrideTimeout is applied.
        /// </summary>
        protected override TimeSpan TimeoutWithOverride { get; set; }

        private bool ConnectionClosing { get; set; }

        public Task Update(
            Option<string> newLine = default(Option<string>),
            Option<TimeSpan> timeout = default(Option<TimeSpan>),
            Option<string> deviceID = default(Option<string>))
        {
            // Applied through Queue like the transactions. Any option left as None keeps its
            // current value, and a new timeout also replaces any active override.
            return Queue.Run(() => TaskUtil.From(() =>
            {
                newLine.IfSome(x => _NewLine.Value = x);
                timeout.IfSome(x =>
                {
                    _Timeout.Value = x;
                    TimeoutWithOverride = x;
                });
                deviceID.IfSome(x => _DeviceID.Value = x);
            }));
        }

        public bool TransactionInProgress { get; set; }

        /// <summary>
        /// Base-class form: forwards the call and leaves the device ID unchanged.
        /// </summary>
        public override Task Update(
            Option<string> newLine = default(Option<string>),
            Option<TimeSpan> timeout = default(Option<TimeSpan>))
        {
            return Update(newLine, timeout, Option<string>.None);
        }

        protected override async Task EnsureOpenCore()
        {
            // The cached link is reused only if it is for the current DeviceID and still
            // connected. It must also have at least as many characteristics (of any kind) as there
            // are notify/write IDs, so changing DeviceID forces a new connection.
            if (Info.Value.HasValue(out var current) && current.Device.Id == DeviceID && current.Device.Gatt.IsConnected && current.Characteristics.Count >= NotifyWriteCharacteristics.Length) return;

            // A five-second LE scan runs while the device is looked up by ID, then stops. A lookup
            // that yields null is reported as a TimeoutException.
            var scan = await InTheHand.Bluetooth.Bluetooth.RequestLEScanAsync(null).TimeoutAfter(TimeSpan.FromSeconds(5));
            var device = await InTheHand.Bluetooth.BluetoothDevice.FromIdAsync(DeviceID).TimeoutAfter(TimeSpan.FromSeconds(5));
            scan.Stop();

            if (device == null)
            {
                var exception = new System.TimeoutException("Connection to device timed out.");
                _OnError.OnNext(exception);
                throw exception;
            }

            try
            {
                _isConnecting.Value = true;
                var delay = Task.Delay(TimeSpan.FromSeconds(5));
                // The connect races a five-second delay. If the delay wins, or ConnectAsync
                // finishes without a live link, the attempt counts as timed out. The catch clears
                // IsConnecting before rethrowing.
                if (await Task.WhenAny(device.Gatt.ConnectAsync(), delay) == delay || device.Gatt.IsConnected == false)
                {
                    var exception = new System.Exception("Connection to device timed out.");
                    _OnError.OnNext(exception);
                    throw exception;
                }
            }
            catch (Exception exception)
            {
                _isConnecting.Value = false;
                _OnError.OnNext(exception);
                throw;
            }

            try
            {
                // Re-checks the link before service discovery, because it may have dropped after
                // connecting.
                if (device.Gatt.IsConnected == false) throw new System.TimeoutException("Connection to device timed out.");

                var services = await BLEScanner.GetServices(device);
                var characteristics = await BLEScanner.GetCharacteristics(device, services);

                var info = new BLEInfo(device, services, characteristics);

                // Only characteristics whose UUID is in NotifyWriteCharacteristics feed the
                // buffer; the ack characteristic is left out.
                Buffer = new BLELineBuffer(characteristics.Where(x => NotifyWriteCharacteristics.Contains(x.Uuid.Value)).ToArray());

                // On each buffer reset, NewLine is written to the ack characteristic of whatever
                // device Info holds at that moment. The write runs on a thread-pool task that is
                // never awaited.
                Buffer.Reset += () => Task.Run(async () =>
                {
                    if (Info.Value.HasValue(out var connected))
                    {
                        await connected.Characteristics.FirstOrDefault(x => x.Uuid.Value == AckCharacteristicID)?.WriteValueWithoutResponseAsync(Encoding.ASCII.GetBytes(NewLine));
                    }
                });

                // Info is set before the clearing write, since WriteLineCore sends nothing while
                // Info is empty.
                Info.Value = info;

                // Flushes the new buffer and writes NewLine twice before EnsureOpenCore returns.
                await TransactClear();
            }
            finally
            {
                // IsConnecting is cleared whether the steps above succeed or fail.
                _isConnecting.Value = false;
            }
        }

        /// <summary>
        /// Changes only the read timeout; Timeout and TimeoutChanges keep the configured value.
        /// </summary>
        protected override void OverrideTimeout(TimeSpan timeout)
        {
            TimeoutWithOverride = timeout;
        }

        protected override async Task CloseCore()
        {
            // Returns if no connection was ever made. Info is not cleared, so the next
            // EnsureOpenCore decides from the Gatt connection state whether to reconnect.
            if (Info.Value.HasValue(out var info) == false) return;

            ConnectionClosing = true;
            info.Device.Gatt.Disconnect();
            info.Dispose();
        }

        private async Task<LineInfo> ReadLineInfo()
        {
            var (foundLine, timeToStart, timeToEnd) = await ReadLineCore();
            // Characters in InvalidCharsRemove are dropped first, then those in
            // InvalidCharsToSpace become spaces, so a character in both sets is dropped.
            foundLine = new string(foundLine.Where(x => InvalidCharsRemove.Contains(x) == false)
                .Select(x => InvalidCharsToSpace.Contains(x) ? ' ' : x)
                .ToArray());
            return new LineInfo(foundLine, timeToStart, timeToEnd);
        }

        private async Task<string> ReadLine()
        {
            return (await ReadLineInfo()).Line;
        }

        public async Task TransactClear()
        {
            TransactionInProgress = true;
            Buffer.ResetAndFlush();
            await WriteLineNoResponse(NewLine + NewLine);
            TransactionInProgress = false;
        }
        
        /// <summary>
        /// Sends one command and returns one reply line. Wireless requests skip the timeout
        /// override and the DefaultNewLine suffix. Other requests apply OverrideTimeout for the
        /// read and restore the configured timeout afterwards.
        /// </summary>
        public async Task<string> Transact(string line, Option<TransactSettings> transactSettings = default(Option<TransactSettings>))
        {
            return await Queue.Run(async () =>
            {
                var settings = transactSettings.Or(() => new TransactSettings());

                // Saved before any override so the finally block can put it back. It is the
                // configured Timeout, not an earlier override.
                var originalTimeout = Timeout;

                if (settings.IsWireless.HasValue(out var wireless) && wireless)
                {
                    try
                    {
                        // Wireless path: WriteLineCore still adds NewLine if the command lacks it,
                        // but DefaultNewLine is not added.
                        await EnsureOpenCore();
                    }
                    catch (Exception exception)
                    {
                        _OnError.OnNext(exception);
                        TransactionInProgress = false;
                        throw;
                    }
                    try
                    {
                        await WriteLineCore(line);
                        var response = await ReadLine();
                        var expectNewLine = settings.RetainNewLine.HasValue(out var retain) && retain;
                        return expectNewLine ? response + NewLine : response;
                    }
                    catch (Exception exception)
                    {
                        _OnError.OnNext(exception);
                        throw;
                    }
                    finally
                    {
                        TransactionInProgress = false;
                    }
                }

                try
                {
                    await EnsureOpenCore();
                }
                catch (Exception exception)
                {
                    TransactionInProgress = false;
                    _OnError.OnNext(exception);
                    throw;
                }
                
                try
                {
                    if (settings.OverrideTimeout.HasValue(out var overrideTimeout))
                    {
                        OverrideTimeout(overrideTimeout);
                    }
                }
                catch (Exception exception)
                {
                    TransactionInProgress = false;
                    _OnError.OnNext(exception);
                    throw;
                }

                try
                {
                    // Adds DefaultNewLine if missing. WriteLineCore then adds NewLine as well
                    // unless the text already ends with it.
                    var lineToSend = line.EndsWith(DefaultNewLine) ? line : line + DefaultNewLine;
                    await WriteLineCore(lineToSend);
                }
                catch (Exception exception)
                {
                    TransactionInProgress = false;
                    _OnError.OnNext(exception);
                    throw;
                }

                try
                {
                    var response = await ReadLine();
                    var expectNewLine = settings.RetainNewLine.HasValue(out var retain) && retain;
                    // With RetainNewLine set, a reply "OK" is returned as "OK" followed by
                    // NewLine.
                    return expectNewLine ? response + NewLine : response;
                }
                catch(Exception exception)
                {
                    _OnError.OnNext(exception);
                    throw;
                }
                finally
                {
                    // Restored only when an override was applied, so a plain request leaves
                    // TimeoutWithOverride as it found it.
                    if (settings.OverrideTimeout.HasValue(out var overrideTimeout))
                    {
                        OverrideTimeout(originalTimeout);
                    }
                    TransactionInProgress = false;
                }
            });
        }

        /// <summary>
        /// Each subscription queues one exchange: the command is written, then each reply line is
        /// pushed to the observer. The stream ends on a read timeout, an empty reply, or once
        /// ExpectedTableLines lines have arrived.
        /// </summary>
        public IObservable<string> TransactTable(string line,
            Option<TransactSettings> transactSettings = default(Option<TransactSettings>))
        {
            return System.Reactive.Linq.Observable.Create<string>(observer => Queue.Run(async () =>
            {
                var settings = transactSettings.Or(() => new TransactSettings());

                Option<Exception> exception = Option<Exception>.None;
                var lines = 0;

                TransactionInProgress = true;

                try
                {
                    await EnsureOpenCore();
                    var timeout = Timeout;
                    TransactionTimer.Restart();

                    try
                    {
                        await WriteLineCore(line);
                    }
                    catch (Exception e)
                    {
                        TransactionInProgress = false;
                        // A write failure is wrapped in a "Transaction failure." exception. The
                        // outer catch turns it into OnError.
                        throw new Exception("Transaction failure.", e);
                    }

                    while (true)
                    {
                        string response;

                        try
                        {
                            response = await ReadLine();
                        }
                        catch (System.TimeoutException)
                        {
                            // A read timeout ends the table normally: the sequence completes
                            // rather than failing.
                            return;
                        }

                        // An empty reply ends the table; other read failures end it with an
                        // error.
                        if (string.IsNullOrEmpty(response)) return;
                        observer.OnNext(response);

                        lines += 1;
                        // For example, with ExpectedTableLines set to 3 the loop stops right after
                        // the third line, without waiting for a timeout.
                        if (settings.ExpectedTableLines.HasValue(out var expected) && lines >= expected) return;
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                    return;
                }
                finally
                {
                    // The observer gets exactly one end signal: OnError if the outer catch stored
                    // an exception, otherwise OnCompleted. This also covers the early returns
                    // inside the loop.
                    if (exception.HasValue(out var e)) observer.OnError(e);
                    else observer.OnCompleted();
                }
            }));
        }

        public async Task<System.Collections.Immutable.ImmutableList<string>> TransactTableAll(string line, Option<TransactSettings> transactSettings = default(Option<TransactSettings>))
        {
            // ToList emits a single list once the table completes, and an OnError from
            // TransactTable surfaces as an exception from this await.
            return await TransactTable(line, transactSettings).ToList().Select(lines => lines.ToImmutableList());
        }

        protected override async Task WriteLineCore(string data)
        {
            // Sends nothing when not connected. A connection with no buffer or no notify/write
            // characteristic throws TimeoutException instead.
            if (Info.Value.HasValue(out var info) == false) return;

            if (Buffer == null || info.Characteristics.Count(x => NotifyWriteCharacteristics.Contains(x.Uuid.Value)) == 0) throw new System.TimeoutException();

            data = data.EndsWith(NewLine) ? data : data + NewLine;

            var packet = 20;
            var chars = info.Characteristics.Where(x => NotifyWriteCharacteristics.Contains(x.Uuid.Value)).ToArray();

            // For example, with all eight characteristics present at most 160 characters fit,
            // counting the added NewLine; 161 throws.
            if (data.Length > chars.Length * packet)
            {
                throw new System.InvalidOperationException($"Cannot send data over BLE ({data}) because it contains more than {packet * chars.Length} bytes " +
                                                    $"({packet} (packet size) * {chars.Length} (available characteristics)).");
            }

            // Any received data still in the buffer is discarded before sending.
            Buffer.ResetAndFlush();

            int index = 0;

            // For example, 45 characters go out as 0–19 on the first characteristic, 20–39 on the
            // second and 40–44 on the third, each ASCII-encoded at one byte per character.
            for (int i = 0; i < data.Length; i += packet)
            {
                await chars[index].WriteValueWithoutResponseAsync(Encoding.ASCII.GetBytes(i + packet <= data.Length
                    ? data.Substring(i, packet)
                    : data.Substring(i, data.Length - i)));
                index += 1;
            }
        }

        protected override async Task<(string line, TimeSpan readStartPause, TimeSpan initialResponse)> ReadLineCore()
        {
            try
            {
                var watch = Stopwatch.StartNew();
                // The wait is in whole milliseconds, so a 1.5-second timeout becomes 1500.
                var line = Buffer?.ReadLine((int)Math.Round(TimeoutWithOverride.TotalMilliseconds));
                // A missing buffer or an empty line both give an empty string. readStartPause is
                // always zero, and initialResponse is the time spent waiting in ReadLine.
                return (string.IsNullOrEmpty(line) ? string.Empty : line, TimeSpan.Zero, watch.Elapsed);
            }
            catch (Exception)
            {
                // Any read error is passed on to the caller.
                throw;
            }
        }
    }
}
