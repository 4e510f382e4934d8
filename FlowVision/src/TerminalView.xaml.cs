/*
 * Hosts a text terminal for a device connection, either one handed in by the caller or a serial
 * Modbus connection the user opens from the panel controls. Connect must be called once, on the UI
 * thread, before the view works: it stores the manager, pane and connection, and wires every
 * button, key handler and connection subscription. Typed text goes out through TransactAuto and
 * its replies are appended to Output. While live mode is on, read, write and error lines from the
 * current connection are queued and a 100 ms timer flushes them to Output instead. Output is
 * trimmed once it grows past 2000 lines, and closing may ask for confirmation and then shut down a
 * floating connection on a background task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cyvira.Core;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;
using Telerik.Windows.Controls;
using static Cyvira.Core.Util.Option;

namespace FlowVision.Views {
    /// <summary>
    /// Interaction logic for TerminalView.xaml
    /// </summary>
    public partial class TerminalView : UserControl, IDuplicate, IClose {
        /// <summary>
        /// When true, CanClose skips the discard-output confirmation.
        /// </summary>
        public Locked<bool> ForceClose { get; } = LockedUtil.Locked(false);

        /// <summary>
        /// Raised by the DuplicateTerminal button, which Connect shows only for connections that
        /// are not floating.
        /// </summary>
        private readonly Subject<Unit> _OnDuplicate = new Subject<Unit>();
        public IObservable<Unit> OnDuplicate => _OnDuplicate.AsObservable();

        /// <summary>
        /// Holds the current connection, or None. Its Values stream drives the pane header and the
        /// live read, write and error feeds, so assigning a new connection re-targets all of them.
        /// </summary>
        private readonly Signal<Option<Connection>> _Connection = SignalUtil.Signal(Option<Connection>.None);
        public Option<Connection> Connection => _Connection.Value;

        /// <summary>
        /// Set on Unloaded and read on Loaded, so a view that was at the bottom scrolls back to the
        /// end when it is shown again.
        /// </summary>
        private bool WasScrolledToEndOnUnload = false;
        /// <summary>
        /// Counts lines appended since the last clear or trim. It drives the overflow trim and the
        /// close prompt, and the trim banner is not counted.
        /// </summary>
        private int LineCount = 0;
        /// <summary>
        /// Mirrors the live-communication toggle. It is locked because LogValue(string) reads it
        /// from whatever thread a connection raises its events on.
        /// </summary>
        private readonly Locked<bool> ShowLiveChecked = LockedUtil.Locked(false);
        /// <summary>
        /// Filled from connection event threads and drained on the UI thread by LiveTimer, hence
        /// the concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<string> LiveQueue = new ConcurrentQueue<string>();
        private readonly System.Windows.Threading.DispatcherTimer LiveTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Render) {
            Interval = TimeSpan.FromMilliseconds(100),
        };

        private readonly Locked<Option<AppManagerFV>> Manager = LockedUtil.Locked(Option<AppManagerFV>.None);
        private RadPane Pane = null; //Pane should be set when connect is called. This is used to change the pane header when the connection name is changed.
        /// <summary>
        /// Guards Connect so the handlers and subscriptions are wired only once.
        /// </summary>
        private bool Connected = false;
        private readonly SolidColorBrush DisconnectColor;
        private readonly SolidColorBrush ConnectColor;

        /// <summary>
        /// Raised as the first step of CloseNow.
        /// </summary>
        private readonly Subject<Unit> _Closed = new Subject<Unit>();
        public IObservable<Unit> Closed => _Closed.AsObservable();

        public TerminalView() {
            InitializeComponent();
            DisconnectColor = (SolidColorBrush)TryFindResource("CyviraPrimary");
            ConnectColor = (SolidColorBrush)TryFindResource("CyviraSuccess");

            Unloaded += (sender, e) => {
                WasScrolledToEndOnUnload = OutputIsScrolledToEnd;
            };

            Loaded += (sender, e) => {
                if (WasScrolledToEndOnUnload) { 
                    Output.ScrollToEnd();
                }
            };
        }

        /// <summary>
        /// Throws if called off the UI thread or a second time. A None connection is treated as
        /// floating, so the user can create one from the options panel.
        /// </summary>
        public void Connect(AppManagerFV manager, RadPane pane, Option<Connection> connection) {
            Dispatcher.VerifyAccess();
            if (Connected) {
                throw new InvalidOperationException("UI already connected.");
            }
            Connected = true;

            Manager.Value = manager;
            Pane = pane;
            _Connection.Value = connection;

            // A connection is floating when none is given or when DeviceManager lists it among
            // FloatingConnections; only floating terminals get the COM port and baud options.
            bool isFloatingConnection = connection.Match(
                () => true,
                x => manager.DeviceManager.FloatingConnections.Contains(x)
                );

            OverrideContainer.Visibility = Visibility.Collapsed;
            FloatingOptionsPanel.Visibility = isFloatingConnection ? Visibility.Visible : Visibility.Collapsed;
            DuplicateTerminal.Visibility = isFloatingConnection ? Visibility.Collapsed : Visibility.Visible;

            //Connection Controls.
            COMPort.ItemsSource = ModbusConnection.Ports;
            // Defaults to 19200 baud; an existing Modbus connection then overrides the port and
            // baud with its own values.
            BaudRate.ItemsSource = BaudRates.Standard;
            BaudRate.SelectedItem = 19200;

            connection.IfSome(x => {
                if (x is ModbusConnection conn) {
                    COMPort.SelectedItem = conn.COMPort;
                    BaudRate.SelectedItem = conn.BaudRate;
                }
            });

            // The timeout override box is visible only while the override toggle is selected.
            OverrideTimeout.Selected += (sender, e) => {
                OverrideContainer.Visibility = Visibility.Visible;
            };

            OverrideTimeout.Unselected += (sender, e) => {
                OverrideContainer.Visibility = Visibility.Collapsed;
            };

            // The button doubles as Connect and Disconnect, and its caption text picks the branch.
            // Disconnect only closes the connection and leaves it in _Connection, so the next
            // Connect finds it as the previous connection and removes it from DeviceManager.
            ConnectButton.ClickWait(async () => {
                if(!string.IsNullOrEmpty(ConnectButtonText.Text) && ConnectButtonText.Text == "Disconnect") {
                    try {
                        if(_Connection.Value.HasValue(out var x)) {
                            await x.Close();
                            LogValue($"Disconnected from {x.Name}.", false);
                        }

                        OptionsPanelActual.Visibility = isFloatingConnection ? Visibility.Visible : Visibility.Collapsed;
                        ConnectButtonText.Text = "Connect";
                        ConnectButton.Foreground = ConnectColor;
                        ConnectButton.BorderBrush = ConnectColor;
                    } catch(Exception ex) {
                        manager.MessageManager.ShowOK(ex.CombinedMessage("Failed to connect."), "Message");
                    }
                    return;
                }

                //Create a modbus connection.
                try {
                    // The pattern checks reject an empty selection as well as a value of the wrong
                    // type.
                    if(!(COMPort.SelectedItem is string port)) {
                        manager.MessageManager.ShowOK("Must select COM Port.", "Message");
                        return;
                    }

                    if(!(BaudRate.SelectedItem is int baudrate)) {
                        manager.MessageManager.ShowOK("Must select Baud Rate.", "Message");
                        return;
                    }

                    //Previous connection?
                    if(_Connection.Value.HasValue(out var prevConnection)) {
                        await prevConnection.Close();
                        await manager.DeviceManager.RemoveExtraConnection(prevConnection);
                        _Connection.Value = Option<Connection>.None;
                    }

                    // The new connection is opened before it is stored. If EnsureOpen throws,
                    // _Connection stays None because any previous connection was already closed
                    // and cleared.
                    var conn = new ModbusConnection(port, baudrate);
                    await conn.EnsureOpen();

                    _Connection.Value = conn;
                    await manager.DeviceManager.AddExtraConnection(conn);

                    LogValue($"Successfully connected to {conn.Name}.", false);

                    OptionsPanelActual.Visibility = Visibility.Collapsed;
                    ConnectButtonText.Text = "Disconnect";
                    ConnectButton.Foreground = DisconnectColor;
                    ConnectButton.BorderBrush = DisconnectColor;
                } catch(Exception ex) {
                    manager.MessageManager.ShowOK(ex.CombinedMessage("Failed to connect."), "Message");
                }
            });

            //Handle duplicator!
            DuplicateTerminal.Click += (sender, e) => {
                _OnDuplicate.OnNext(Unit.Default);
            };

            // Toggles between Consolas and the Proxima font resource.
            ToggleFontStyle.Click += (sender, e) => {
                Output.FontFamily = Output.FontFamily.Source == "Consolas" ?
                    this.FindResource("Proxima") as FontFamily :
                    new FontFamily("Consolas");
            };

            IncreaseFontSize.Click += (sender, e) => {
                // The size is truncated before comparing, so with whole-number sizes it stays
                // between 11 and 19 points.
                if((int)Output.FontSize < 19) {
                    Output.FontSize += 1;
                }
            };

            DecreaseFontSize.Click += (sender, e) => {
                if((int)Output.FontSize > 11) {
                    Output.FontSize -= 1;
                }
            };

            //Observes changes in the connection and updates the device name when it changes.
            CloseUtil.DisposeOnClose(_Connection.Values
                .Somes()
                .WithChanges()
                .ObserveOnWPF()
                .Subscribe(x => {
                    // This handler runs on the UI thread via ObserveOnWPF because it touches the
                    // pane header and a text block. It fires only for Some values, so clearing the
                    // connection leaves the old name showing.
                    if(Pane != null) { Pane.Header = x.Name; }
                    ConnectionName.Text = x.Name;
                }), this
            );

            //Observe when we send things out.
            CloseUtil.DisposeOnClose(_Connection.Values
                .Somes()
                .WithChanges()
                .Select(x => x.OnWriteLine)
                .Switch()
                .Subscribe(line => LogValue("[Live Write]".PadRight(15) + line)), this
            );

            //Observe when we read things in.
            CloseUtil.DisposeOnClose(_Connection.Values
                .Somes()
                .WithChanges()
                .Select(x => x.OnReadLine)
                .Switch()
                .Subscribe(info => LogValue("[Live Read]".PadRight(15) + info.Line)), this
            );

            //Observe when there are errors.
            CloseUtil.DisposeOnClose(_Connection.Values
                .Somes()
                .WithChanges()
                .Select(x => x.OnError)
                .Switch()
                .Subscribe(ex => LogValue("[Live Error]".PadRight(15) + ex.Message)), this
            );

            // The live write, read and error subscriptions above use Switch, so only the current
            // connection's events are logged. They call the one-argument LogValue, which queues a
            // line only while this toggle is on.
            ShowLiveCommunication.Selected += (sender, e) => ShowLiveChecked.Value = true;
            ShowLiveCommunication.Unselected += (sender, e) => ShowLiveChecked.Value = false;
            // Runs on the UI thread at Render priority and moves at most 100 queued lines per
            // tick, about 1000 lines a second, into Output in a single append.
            LiveTimer.Tick += (sender, e) => {
                var lines = new List<string>();
                for(var i = 0; i < 100; i++) {
                    if(!LiveQueue.TryDequeue(out var next)) { break; }
                    lines.Add(next);
                }

                if(lines.Any()) {
                    // The output only scrolls along if the user was already at the bottom, so
                    // reading earlier output is not interrupted.
                    LogValue(lines.ToImmutableList(), OutputIsScrolledToEnd);
                }
            };
            LiveTimer.Start();

            // Blocks overlapping transactions. The Enter key calls sendFn directly, so this flag,
            // not the button, is what keeps a second send from starting.
            bool sending = false;
            Action sendFn = () => {
                if(sending) { return; }

                // UI state is captured up front, because the input may be cleared and the view
                // scrolled before results arrive.
                var message = Input.Text;
                var wasScrolledToEnd = OutputIsScrolledToEnd;
                var autoClearInput = AutoClearInput.IsSelected;
                var showLiveComm = ShowLiveCommunication.IsSelected;
                Option<TransactSettings> settings = Option<TransactSettings>.None;

                //Blank space gets us a blank line (which is useful sometimes.)
                if(string.IsNullOrEmpty(message)) {
                    // An empty input only prints a "." line and sends nothing.
                    LogValue(".", wasScrolledToEnd);
                    return;
                }

                //Clear the input if the user wants.
                if(autoClearInput) { Input.Text = ""; }

                //Send data out.
                try {
                    // The input has already been cleared at this point, even when there is no
                    // connection.
                    if(!_Connection.Value.HasValue(out var conn)) {
                        LogValue("No connection found. Use the controls above to start new connection.", wasScrolledToEnd);
                        return;
                    }

                    //Modbus connections have additional wait-for-response functionality.
                    if(conn is ModbusConnection mbConn && OverrideTimeout.IsSelected && int.TryParse(TimeoutOverrideText.Text, out var wait)) {
                        // A timeout override applies only to Modbus connections, with the toggle
                        // selected and the text parsing as an integer number of milliseconds; for
                        // example, "500" gives a 500 ms wait.
                        settings = new TransactSettings(TimeSpan.FromMilliseconds(wait));
                    }

                    //Begin sending, this locks the UI from sending until this operation completes.
                    sending = true;
                    // Publish makes the transaction hot, so every subscriber below is attached
                    // before result.Connect starts it and none of them misses a reply.
                    var result = conn.TransactAuto(message, settings).Publish();

                    //Only log the response if we aren't displaying live information.
                    if(!showLiveComm) {
                        // In live mode the same replies already arrive through the live read feed,
                        // so logging them here as well would show each one twice.
                        result.ObserveOnWPF().Subscribe(line => LogValue(line, false), ex => LogValue($"Error: {ex.Message}", false));

                        //If we were scrolled to the end, try to get log values in chunks and then scroll to the end.
                        if(wasScrolledToEnd) {
                            // Replies are appended without scrolling; this scrolls to the end
                            // after each 250 ms batch and once more on error or completion.
                            result.Buffer(TimeSpan.FromMilliseconds(250)).ObserveOnWPF().Subscribe(
                                _ => Output.ScrollToEnd(),
                                _ => Output.ScrollToEnd(),
                                () => Output.ScrollToEnd());
                        }
                    }

                    //Always unlock the UI when we finish.
                    result.ObserveOnWPF().Subscribe(
                        _ => {},
                        _ => sending = false,
                        () => sending = false);

                    //Always connect the observable.
                    result.Connect();

                    //Always log the action we took on the device.
                    LogValue(message, wasScrolledToEnd);
                } catch(Exception ex) {
                    // A synchronous throw means no completion will arrive to reset sending, so the
                    // catch resets it itself.
                    if(!showLiveComm) { LogValue($"Error: {ex.Message}", wasScrolledToEnd); }
                    sending = false;
                    return;
                }
            };
            // Clicking Send runs the same sendFn as the Enter key.
            Send.ClickWait(() => TaskUtil.From(sendFn), TimeSpan.Zero);

            Clear.Click += (sender, e) => {
                ClearFn();
            };

            //Handle non-button keystroke events.
            Input.PreviewKeyDown += (sender, e) => {
                // Enter sends whether or not Shift is held, and Shift+Backspace clears both input
                // and output.
                bool isEnterClick = e.Key == Key.Enter;
                bool isShiftKeyDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                bool isBackKey = e.Key == Key.Back;

                if(isEnterClick) {
                    sendFn();
                    return;
                }
    
                if(isBackKey && isShiftKeyDown) {
                    ClearFn();
                    return;
                }
            };
        }

        /// <summary>
        /// Provides a standalone way to log value, provides guards against using it when used to display communication terminal.
        /// </summary>
        private void LogValue(string message) {
            //Only route messages if the setting is enabled.
            if(ShowLiveChecked.Value) {
                // Lines logged while live mode is off are dropped here, not queued.
                LiveQueue.Enqueue(message);
            }
        }

        /// <summary>
        /// Counts as at the end when the offset is within one line height of the bottom. For
        /// example, with extent 1000, viewport 400, font size 12 and LineSpacing 1.2, the limit is
        /// 1000 - 400 - 14.4 = 585.6, so an offset of 590 is at the end.
        /// </summary>
        private bool OutputIsScrolledToEnd => Output.VerticalOffset > Output.ExtentHeight - Output.ViewportHeight - (Output.FontSize * Output.FontFamily.LineSpacing);

        /// <summary>
        /// Called with no arguments, it prints a lone "." as a visible blank line.
        /// </summary>
        private void LogValue(string line = ".", bool scrollToEnd = false) {
            LogValue(ImmutableList.Create(line), scrollToEnd);
        }

        private void LogValue(ImmutableList<string> lines, bool scrollToEnd = false) {
            // Updated before the append, so the overflow check below includes these lines.
            LineCount += lines.Count;
            Output.AppendText(string.Join(Environment.NewLine, lines) + Environment.NewLine);

            if(scrollToEnd) {
                Output.ScrollToEnd();
            }

            //Handle output overflow.
            if(LineCount > 2000) {
                // Drops the oldest 1000 lines and prepends a banner. For example, a count of 2001
                // becomes 1001, and the banner line is not counted.
                int toRemove = 1000;
                Output.Text = string.Join(
                    Environment.NewLine, 
                    Output.Text.Split(Environment.NewLine).Skip(toRemove).Prepend("---------- Terminal history is limited to 1k - 2k lines ----------")
                );
                LineCount -= toRemove;
            }
        }

        private void ClearFn() {
            Input.Text = "";
            Output.Text = "";
            LineCount = 0;
        }

        /// <summary>
        /// Closes only when CanClose agrees; CloseNow itself always returns true.
        /// </summary>
        public bool Close() {
            return CanClose() && CloseNow();
        }

        /// <summary> Asks what Close asks, without closing; true when the view may close. </summary>
        public bool CanClose() {
            // The prompt appears only when more than 3 lines have been logged since the last clear
            // or trim and ForceClose is not set.
            if(!ForceClose.Value) {
                //Warn user.
                if(LineCount > 3) {
                    var res = App.MessageManager.ShowYesNo("Discard output and close?", "Confirm");
                    if(!res.Yes) {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Notifies Closed subscribers and stops the live timer so no more queued lines are
        /// flushed.
        /// </summary>
        private bool CloseNow() {
            _Closed.OnNext(Unit.Default);
            LiveTimer.Stop();
            // Only floating connections are closed and removed here; a connection handed in from
            // elsewhere is left open.
            if(Manager.Value.HasValue(out var manager)) {
                //Handle floating terminal cleanup.
                if(_Connection.Value.HasValue(out var conn) && manager.DeviceManager.FloatingConnections.Contains(conn)) {
                    // The close and removal run on the thread pool so the UI thread does not wait
                    // for them, and failures are reported through the message manager.
                    Task.Run(async () => {
                        try {
                            await conn.Close();
                            await manager.DeviceManager.RemoveExtraConnection(conn);
                        } catch(Exception ex) {
                            manager.MessageManager.ShowOK(ex.CombinedMessage("Failed to remove Extra Connection."), "Message");
                        }
                    });
                }
            }

            return true;
        }
    }
}
