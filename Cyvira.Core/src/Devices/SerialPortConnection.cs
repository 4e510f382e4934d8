/*
 * Talks to a device over a serial port as a BufferedConnection. The constructor fixes the framing
 * to 8 data bits, no parity, one stop bit and no handshake, and copies the port name, baud rate,
 * newline and timeout signals into a SerialPort. Update closes the port, applies any given
 * settings to both the port and the signals, then reopens the port through EnsureOpenCore. Writes,
 * reads and closes go to the port directly, and each failure caught from the port is pushed to
 * OnError before it is rethrown to the caller.
 */
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using System;
using System.Collections.Immutable;
using System.IO.Ports;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using static Cyvira.Core.Util.StringUtil;
using static Cyvira.Core.Util.TaskUtil;

namespace Cyvira.Core.Devices
{
    public class SerialPortConnection : BufferedConnection
    {
        #region Properties ------------------------------------------------------

        /// <summary>
        /// Receives each caught port exception just before it is rethrown, so observers learn of
        /// failures even when the caller handles them.
        /// </summary>
        readonly Subject<Exception> _OnError = new Subject<Exception>();

        readonly Signal<string> _NewLine;
        readonly Signal<TimeSpan> _Timeout;
        readonly Signal<string> _COMPort;
        readonly Signal<int> _BaudRate;

        SerialPort Port { get; }

        /// <summary>
        /// Asks the system for port names on every access, so the list reflects ports added or
        /// removed since the last call.
        /// </summary>
        public static ImmutableList<string> Ports => SerialPort.GetPortNames().ToImmutableList();

        #endregion

        #region Public ----------------------------------------------------------

        public override Changes Changes => new Changes()
            .With (NewLineChanges)
            .With (TimeoutChanges)
            .With (COMPortChanges)
            .With (BaudRateChanges);

        #region Accessors

        /// <summary>
        /// For example, port COM3 at 9600 gives "COM3 - 9600".
        /// </summary>
        public override string Name => $"{ COMPort } - { BaudRate }";

        public override string NewLine => _NewLine.Value;
        public IObservable<string> NewLineChanges => _NewLine.Values;

        public override TimeSpan Timeout => _Timeout.Value;
        public IObservable<TimeSpan> TimeoutChanges => _Timeout.Values;

        public string COMPort => _COMPort.Value;
        public IObservable<string> COMPortChanges => _COMPort.Values;

        public int BaudRate => _BaudRate.Value;
        public IObservable<int> BaudRateChanges => _BaudRate.Values;

        public IObservable<Exception> OnError => _OnError.AsObservable();

        public override object Structure => (base.Structure, COMPort, BaudRate);

        /// <summary>
        /// This is the timeout in force for the next exchange. OverrideTimeout can change it
        /// without touching the configured Timeout signal.
        /// </summary>
        protected override TimeSpan TimeoutWithOverride { get; set; }

        #endregion

        #region Constructor -------------------

        public SerialPortConnection (
            string            comPort,
            int               baudRate,
            Option<string>    newLine = default,
            Option<TimeSpan>  timeout = default )
        {
            _COMPort            = comPort.Signal();
            _BaudRate           = baudRate.Signal();
            _NewLine            = newLine.Or (() => DefaultNewLine ).Signal();
            _Timeout            = timeout.Or (() => DefaultTimeout ).Signal();

            Port = new SerialPort
            {
                PortName         = COMPort,
                BaudRate         = BaudRate,
                NewLine          = NewLine,
                ReadTimeout      = (int) Timeout.TotalMilliseconds,
                WriteTimeout     = (int) Timeout.TotalMilliseconds,
                DataBits         = 8,
                Parity           = Parity.None,
                StopBits         = StopBits.One,
                Handshake        = Handshake.None,
                ReceivedBytesThreshold = 1,
                DtrEnable        = false,
                RtsEnable        = false,
            };

            TimeoutWithOverride = Timeout;
        }
        #endregion

        #region Updates ---------------------

        public async Task Update (
            Option<string>   newLine  = default,
            Option<TimeSpan> timeout  = default,
            Option<string>   comPort  = default,
            Option<int>      baudRate = default )
        {
            // The whole change runs through Queue.Run with enabledDisableCheck off, so it is
            // ordered with other queued work on this connection.
            await Queue.Run (async () => {

                // The port is closed first because SerialPort refuses a new PortName while open.
                // It is reopened at the end even if only the newline changed.
                if (Port.IsOpen)
                    Port.Close();

                newLine
                    .IfSome (x => {
                        Port.NewLine = x;
                        _NewLine.Value = x;
                    });

                timeout
                    .IfSome (x => {
                        Port.ReadTimeout  = (int) x.TotalMilliseconds;
                        Port.WriteTimeout = (int) x.TotalMilliseconds;
                        _Timeout.Value    = x;
                        // A new timeout also replaces any override set earlier.
                        TimeoutWithOverride = x;
                    });

                comPort
                    .IfSome (x => {
                        Port.PortName     = x;
                        _COMPort.Value    = x;
                    });

                baudRate
                    .IfSome (x => {
                        Port.BaudRate     = x;
                        _BaudRate.Value   = x;
                    });

                // Reopens with the new settings. If opening fails, the error reaches both OnError
                // and the awaiting caller.
                await EnsureOpenCore();

            }, enabledDisableCheck: false);
        }

        public override Task Update (
            Option<string>   newLine  = default,
            Option<TimeSpan> timeout  = default
        )
        {
            // Leaves the port name and baud rate as they are, but still closes and reopens the
            // port.
            return Update (newLine, timeout, default, default);
        }

        #endregion

        protected override async Task EnsureOpenCore()
        {
            if (!Port.IsOpen)
            {
                try
                {
                    Port.Open();
                    ClearBuffers();
                    // After opening, both buffers are cleared and the newline text passed through
                    // Repeat(3) is written. After a 100 ms wait the buffers are cleared again, so
                    // any bytes arriving during that pause are discarded before the first real
                    // command.
                    await Task.Run (() => Port.Write (Port.NewLine.Repeat (3)));
                    await Task.Delay (100);
                    ClearBuffers();
                }
                catch (Exception ex)
                {
                    _OnError.OnNext (ex);
                    throw;
                }
            }
        }

        protected override void OverrideTimeout (TimeSpan timeout)
        {
            // Changes only the port and TimeoutWithOverride, so the Timeout property still reports
            // the configured value.
            Port.ReadTimeout  = (int) timeout.TotalMilliseconds;
            Port.WriteTimeout = (int) timeout.TotalMilliseconds;

            TimeoutWithOverride = timeout;
        }

        protected override Task WriteLineCore (string line)
        {
            // WriteLine can block until WriteTimeout, so it runs on the thread pool.
            return Task.Run (() =>
            {
                // Input left over from an earlier exchange is discarded before writing, so the
                // next read sees only what arrives after this line.
                ClearBuffers();

                try { Port.WriteLine (line); }
                catch (Exception ex)
                {
                    _OnError.OnNext (ex);
                    throw;
                }
            });
        }

        protected override string ReadCurrent()
        {
            // ReadExisting returns whatever is buffered right now, possibly an empty string,
            // without waiting for a newline.
            try { return Port.ReadExisting(); }
            catch (Exception ex)
            {
                _OnError.OnNext (ex);
                throw;
            }
        }

        protected override Task CloseCore()
        {
            return TaskUtil.From (() =>
            {
                // Closing an already closed port does nothing.
                if (!Port.IsOpen)
                    return;

                try   { Port.Close(); }
                catch (Exception ex)
                {
                    _OnError.OnNext (ex);
                    throw;
                }
            });
        }

        #endregion

        #region Private ---------------------------------------------------------

        private void ClearBuffers()
        {
            Port.DiscardInBuffer();
            Port.DiscardOutBuffer();
        }

        #endregion
    }
}
