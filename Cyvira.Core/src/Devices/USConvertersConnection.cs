/*
 * Runs a line-based text exchange with a Bluetooth LE adapter over GATT. EnsureOpenCore connects
 * to the device named by DeviceID, picks the receive, send and configuration characteristics, and
 * subscribes to notifications that append ASCII text to a shared buffer under a lock. ReadLineCore
 * polls that buffer, joins chunks until NewLine appears, returns the text before it, and keeps the
 * rest in Extra for the next read. WriteLineCore sends one line per call. An unexpected GATT
 * disconnect triggers a reconnect unless CloseCore has marked the connection as closing.
 */
using Cyvira.Core.Services;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using InTheHand.Bluetooth;
using NLog;
using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using static Cyvira.Core.Util.EnumerableUtil;
using System.Linq;
using Cyvira.Core.Data;
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;

namespace Cyvira.Core.Devices
{
    public partial class USConvertersConnection : BLEConnection
    {
        /// <summary>
        /// These UUIDs are compared against the Uuid of each discovered characteristic when
        /// connecting.
        /// </summary>
        protected static readonly Guid BLEService = Guid.Parse ("0003ABCD-0000-1000-8000-00805F9B0131");
        protected static readonly Guid BLESendData = Guid.Parse ("00031202-0000-1000-8000-00805f9b0130");
        protected static readonly Guid BLEReceiveData = Guid.Parse ("00031201-0000-1000-8000-00805f9b0130");
        protected static readonly Guid BLEConfiguration = Guid.Parse ("00031203-0000-1000-8000-00805f9b0130");

        #region Internal state --------------------------------------------------

        readonly Signal<string> _DeviceID;
        readonly Signal<string> _NewLine;
        readonly Signal<TimeSpan> _Timeout;

        /// <summary>
        /// Stays None until EnsureOpenCore has found all three characteristics and started
        /// notifications. WriteLineCore and CloseCore do nothing while it is None.
        /// </summary>
        readonly Signal<Option<BLEInfo>> Info = SignalUtil.Signal<Option<BLEInfo>> (Option<BLEInfo>.None);

        readonly Subject<LineInfo> _OnReadLine = new Subject<LineInfo>();
        /// <summary>
        /// The notification handler fills this buffer and ReadCurrent empties it, and both touch it
        /// only inside CurrentDataLock.
        /// </summary>
        StringBuilder CurrentData = new StringBuilder();

        object CurrentDataLock = new object();

        readonly CompositeDisposable ConnectionDisposables = new CompositeDisposable();

        /// <summary>
        /// Holds text received after the last returned newline, kept for the next ReadLineCore
        /// call.
        /// </summary>
        String Extra = String.Empty;

        #endregion

        #region Public ----------------------------------------------------------

        public USConvertersConnection (
            string deviceID,
            Option<string> newLine  = default,
            Option<TimeSpan> timeout = default )
        {
            _DeviceID           = deviceID.Signal();
            _NewLine            = newLine.Or (() => DefaultNewLine).Signal();
            _Timeout            = timeout.Or (() => TimeSpan.FromSeconds (2.0d)).Signal();
            CurrentData         = new StringBuilder();
            TimeoutWithOverride = Timeout;
        }

        public override Changes Changes => new Changes()
            .With (DeviceIDChanges)
            .With (NewLineChanges)
            .With (TimeoutChanges);

        #region Accessors -------------------

        public string DeviceID
        {
            get => _DeviceID.Value;
            set => _DeviceID.Value = value;
        }

        GattCharacteristic ReadCharacteristic { get; set; }

        GattCharacteristic WriteCharacteristic { get; set; }

        GattCharacteristic ConfigurationCharacteristic { get; set; }

        protected string ReadCurrent()
        {
            string current;
            // Taking the text and clearing the builder under one lock keeps a notification from
            // landing between the two steps and being lost.
            lock (CurrentDataLock)
            {
                current = CurrentData.ToString();
                CurrentData.Clear();
                // Characters in InvalidCharsRemove are dropped, and those in InvalidCharsToSpace
                // become spaces.
                var validChars = current.Where (x => !InvalidCharsRemove.Contains (x)).Select (x => InvalidCharsToSpace.Contains (x) ? ' ' : x);
                return new string (validChars.ToArray());
            }
        }

        public IObservable<string> DeviceIDChanges => _DeviceID.Values;

        public override string Name
        {
            get
            {
                string name = BLEName.Or (() => "BLE Adapter");
                string id = DeviceID;
                // Shows the last five characters of DeviceID. For example, ID "AB:CD:EF:12:34"
                // with no device name gives "BLE Adapter (12:34)".
                return name + " (" + id.Substring(id.Length - 5, id.Length - (id.Length - 5)) + ")";
            }
        }
        /// <summary>
        /// Stays None until connected, since it reads the device stored in Info.
        /// </summary>
        public Option<string> BLEName => Info.Value.Map (x => x.Device.Name);

        public override string NewLine => _NewLine.Value;
        public IObservable<string> NewLineChanges => _NewLine.Values;

        public override TimeSpan Timeout => _Timeout.Value;
        public IObservable<TimeSpan> TimeoutChanges => _Timeout.Values;

        public override object Structure => (base.Structure, DeviceID);

        protected override TimeSpan TimeoutWithOverride { get; set; }

        public IObservable<LineInfo> OnReadLine => _OnReadLine.AsObservable();

        bool ConnectionClosing { get; set; }
        #endregion

        #region Updates ---------------------

        public Task Update (
            Option<string> newLine    = default,
            Option<TimeSpan> timeout  = default,
            Option<string> deviceID   = default
        )
        {
            // Only the stored values change. A new device ID takes effect on the next
            // EnsureOpenCore, which reconnects because the ID no longer matches.
            return Queue.Run (() => TaskUtil.From (() =>
            {
                newLine.IfSome (x => _NewLine.Value = x);

                timeout.IfSome (x =>
                {
                    _Timeout.Value = x;
                    TimeoutWithOverride = x;
                });

                deviceID.IfSome (x => _DeviceID.Value = x);
            }), enabledDisableCheck: false);
        }

        public override Task Update (
            Option<string> newLine  = default,
            Option<TimeSpan> timeout = default
        )
        {
            return Update (newLine, timeout, default);
        }

        #endregion

        /// <summary>
        /// Because it is async void, it catches its own exceptions and hands them to PushOnError,
        /// since no caller awaits it.
        /// </summary>
        private async void Device_GattServerDisconnected(object sender, EventArgs e)
        {
            // Skips the reconnect when CloseCore asked for the disconnect.
            if (ConnectionClosing)
                return;

            try
            {
                await (sender as BluetoothDevice).Gatt.ConnectAsync();
                // TransactClear runs after reconnecting, as it does at the end of EnsureOpenCore.
                await TransactClear();
            }
            catch (Exception ex)
            {
                PushOnError (ex);
            }
        }

        protected override async Task EnsureOpenCore()
        {
            if (Info.Value.HasValue (out var currentInfo))
            {
                // An existing connection is reused only when it is to the same device and still
                // connected.
                if (currentInfo.Device.Id == DeviceID &&
                    currentInfo.Device.Gatt.IsConnected)
                    return;

                // Otherwise the disposables tied to the old connection are disposed before
                // connecting again.
                ConnectionDisposables.Clear();
            }

            var device = await BluetoothDevice.FromIdAsync (DeviceID);
            // If the device cannot be found, does not connect, or lacks any of the three
            // characteristics, the call ends quietly and Info stays unchanged.
            if (device is null)
                return;

            // The handler is attached before connecting, so a drop during setup also raises it.
            device.GattServerDisconnected += Device_GattServerDisconnected;

            try
            {
                await device.Gatt.ConnectAsync();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine (ex);
                throw;
            }

            if (!device.Gatt.IsConnected)
                return;

            var services = await BLEScanner.GetServices (device);
            var chars = await BLEScanner.GetCharacteristics (device, services);

            var read = chars.FirstOrDefault (x => x.Uuid.Value == BLEReceiveData);
            if (read is null)
                return;

            ReadCharacteristic = read;

            var write = chars.FirstOrDefault (x => x.Uuid.Value == BLESendData);
            if (write is null)
                return;

            WriteCharacteristic = write;

            // Each notification is decoded as ASCII and appended as-is, and ReadLineCore splits it
            // into lines later.
            ReadCharacteristic.CharacteristicValueChanged += (object sender, GattCharacteristicValueChangedEventArgs e) => {
                lock (CurrentDataLock)
                    CurrentData.Append (Encoding.ASCII.GetString (e.Value));
            };

            var config = chars.FirstOrDefault (x => x.Uuid.Value == BLEConfiguration);
            if (config is null)
                return;

            ConfigurationCharacteristic = config;
            // The configuration read is started but not awaited.
            _ = ConfigurationCharacteristic.ReadValueAsync();
            await ReadCharacteristic.StartNotificationsAsync(); // Subscribes to value change.

            var newInfo = new BLEInfo (
                    device,
                    services,
                    chars
                );

            // Info is set only after notifications have started, which lets the early return at
            // the top treat a stored, connected Info as ready.
            Info.Value = newInfo;

            await TransactClear();
        }

        private async Task<string> ReadLine()
        {
            var line = await ReadLineInfo();
            return line.Line;
        }

        protected override void OverrideTimeout (TimeSpan timeout)
        {
            // Only the read silence limit used by ReadLineCore changes, and Timeout still reports
            // the configured value.
            TimeoutWithOverride = timeout;
        }

        protected override async Task CloseCore()
        {
            if (!Info.Value.HasValue (out var info))
                return;

            // Set before disconnecting so the disconnect handler does not reconnect.
            ConnectionClosing = true;

            await Task.Run (() => info.Device.Gatt.Disconnect());
        }

        protected override async Task WriteLineCore (string data)
        {

            if (!Info.Value.HasValue (out var info))
                return;

            // NewLine is appended only when missing: with NewLine "\r", "GET" is sent as "GET\r"
            // and "GET\r" is sent unchanged. Encoding.ASCII turns any non-ASCII character into
            // '?'.
            string dataToSend = data.EndsWith (NewLine) ? data : data + NewLine;

            await WriteCharacteristic.WriteValueWithoutResponseAsync (Encoding.ASCII.GetBytes (dataToSend));
        }

        protected override async Task<(string line, TimeSpan readStartPause, TimeSpan initialResponse)> ReadLineCore()
        {
            StringBuilder returnBuffer = new StringBuilder(64);

            TimeSpan firstResponseTime = TimeSpan.Zero;
            // checkExtra makes leftover text from the previous call count only once, on the first
            // pass.
            bool checkExtra = true;
            bool isFirstResponse = true;


            var elapsedLastResponseTime = Stopwatch.StartNew();
            var connectionElapsedTime = Stopwatch.StartNew();

            while (true)
            {
                string current = ReadCurrent();

                if (checkExtra)
                {
                    // If Extra already holds a complete line, that line is returned at once
                    // without waiting for new data.
                    current = Extra + current;
                    Extra = String.Empty;
                    checkExtra = false;
                }

                bool noBytes = string.IsNullOrEmpty (current);

                // The timeout counts from the last received chunk, not from the start, so a reply
                // that keeps trickling in is never cut off by it. An empty poll within the limit
                // loops straight back to ReadCurrent.
                if (!noBytes)
                    elapsedLastResponseTime.Restart();
                else if (elapsedLastResponseTime.Elapsed > TimeoutWithOverride && noBytes)
                {
                    throw new TimeoutException (returnBuffer.Length > 0 ?
                        $"Response from {Name} timed out with buffer ({returnBuffer})." :
                        $"No response from {Name}.");
                }
                else
                    continue;

                var connectionElapsed = connectionElapsedTime.Elapsed;

                // firstResponseTime is the time from the start of this call to the first non-empty
                // chunk.
                if (isFirstResponse)
                {
                    firstResponseTime = connectionElapsed;
                    isFirstResponse = false;
                }

                // Earlier chunks are searched together with the current one, so a newline split
                // across two chunks is still found.
                current = returnBuffer.ToString() + current;
                returnBuffer.Clear();
                int newLineIndex = current.IndexOf (NewLine);

                if (newLineIndex > -1)
                {
                    // For example, with NewLine "\r", chunks "12." then "5\r4" give "12.5" on the
                    // second pass and leave "4" in Extra.
                    TimeSpan lastResponseTime = connectionElapsed;

                    returnBuffer.Append (current.Substring (0, newLineIndex));
                    Extra = current.Substring (newLineIndex + NewLine.Length, current.Length - (newLineIndex + NewLine.Length));

                    // The second tuple item is the time to the first chunk, and the third is the
                    // time to the chunk that completed the line.
                    return (returnBuffer.ToString(), firstResponseTime, lastResponseTime);
                }
                else
                {
                    returnBuffer.Append (current);
                }
            }
        }

        #endregion
    }
}
