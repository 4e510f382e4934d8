/*
 * Runs one script from a WPF view, shows its progress messages in a text box, and temporarily
 * changes device polling around each run. Connect wires every button and subscription once. The
 * Run handler stops or slows device polling, records the script in a list shared by all instances
 * of this view, starts the script on a task-pool thread with its own cancellation source, and
 * awaits it. Script messages go into a concurrent queue, which a UI-thread timer drains in
 * batches. CancelScript and the close path stop the run, reset the buttons and undo the polling
 * changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Cyvira;
using Cyvira.Core.Devices;
using Cyvira.Core.Scripts;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Messaging;
using Cyvira.WPF.Util;
using FlowVision.Model;
using FlowVision.Views.Dialogs;
using MaterialDesignThemes.Wpf;
using Telerik.Windows.Controls;
using static Cyvira.Core.Util.LockedUtil;
using static Cyvira.Core.Util.StringUtil;


namespace FlowVision.Views
{
    /// <summary>
    /// Interaction logic for ScriptView.xaml
    /// </summary>
    public partial class ScriptView : UserControl, IDuplicate, IClose
    {
        /// <summary>
        /// Set by the Unloaded handler and read by the Loaded handler, so a view that was following
        /// the output jumps back to the bottom when it is shown again.
        /// </summary>
        private bool WasScrolledToEndOnUnload;

        /// <summary>
        /// Counts lines appended since the last Clear or truncation. Above 2000 it triggers
        /// truncation, and above 3 CanClose asks before discarding output.
        /// </summary>
        private int LineCount = 0;
        private RadPane Pane;

        /// <summary>
        /// Holds the cancellation source and task of the run in progress, and is None when idle. It
        /// is set only in the Run handler after the task starts and is cleared only in
        /// CancelScript's finally block.
        /// </summary>
        private Option<(CancellationTokenSource, Task)> ScriptState;
        private Option<AppManagerFV> Manager;
        /// <summary>
        /// PollingStopped and PollingDelayed record which polling change Run made, so the same
        /// change can be undone afterwards. PollingDelayed also stops a second click from adding
        /// the delay again.
        /// </summary>
        private bool PollingStopped;
        private bool PollingDelayed;
        private readonly Subject<Unit> _OnDuplicate = new Subject<Unit>();

        private bool Connected = false;
        private bool ShowTimestamps = false;

        /// <summary>
        /// Field for caching Button Color when switched to disabled
        /// </summary>
        private SolidColorBrush _disabledBrush;

        private IDisposable elapsedTimeTicker;

        public IObservable<Unit> OnDuplicate => _OnDuplicate.OnTaskPool();

        private readonly Locked<Option<Unique<Script>>> _Script = Option<Unique<Script>>.None.Locked();

        public Option<Unique<Script>> Script => _Script.Value;

        /// <summary>
        /// Static, so it is shared by every ScriptView. A script found here makes Run ask before
        /// starting the same script a second time. Each add or remove replaces the immutable list
        /// instead of mutating it.
        /// </summary>
        private static ImmutableList<Script> RunningTopLevelScripts = ImmutableList<Script>.Empty;


        /// <summary>
        /// Written from the script's session callback off the UI thread and read only by
        /// OutputTimer on the UI thread.
        /// </summary>
        private readonly ConcurrentQueue<string> OutputQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// Ticks on the UI thread every 100 ms. It is started in Connect and stopped in CloseNow.
        /// </summary>
        private readonly DispatcherTimer OutputTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };

        /// <summary>
        /// Whether to allow this window to be closed even if Script has been run since user opened it.
        /// </summary>
        public Locked<bool> ForceClose { get; } = false.Locked();


        public bool ShowDuplicateButton
        {
            get => DuplicateScript.Visibility == Visibility.Visible;
            set => DuplicateScript.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        private readonly Subject<Unit> _Closed = new Subject<Unit>();

        public IObservable<Unit> Closed => _Closed.OnTaskPool();


        private SolidColorBrush _enabledBrush = new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e));


        private TimeSpan elapsedTime = TimeSpan.Zero;

        /// <summary>
        /// Gets whether the scrollbar is scrolled to the end (i.e. bottom).
        /// </summary>
        private bool ProgressIsScrolledToEnd =>
            Progress.VerticalOffset > Progress.ExtentHeight - Progress.ViewportHeight - Progress.FontSize * Progress.FontFamily.LineSpacing;

        public ScriptView()
        {
            InitializeComponent();
            _disabledBrush = (SolidColorBrush)FindResource("CyviraTextD2");
            Unloaded += (sender, e) => { WasScrolledToEndOnUnload = ProgressIsScrolledToEnd; }; // Needed to preserve AutoScroll if used
            // Restores the bottom position captured on Unloaded.
            Loaded += (sender, e) => { if (WasScrolledToEndOnUnload) { Progress.ScrollToEnd(); } };
        }

        /// <exception cref="InvalidOperationException">If already connected.</exception>
        public void Connect(AppManagerFV manager, Unique<Script> unique, RadPane pane = null)
        {

            // Connect must be called on the UI thread; VerifyAccess throws otherwise.
            Dispatcher.VerifyAccess();

            // Connect may run only once. A second call throws before any handler is attached a
            // second time.
            if (Connected) { throw new InvalidOperationException("UI already connected."); }
            Connected = true;

            this.Manager = manager;
            Pane = pane;

            _Script.Value = unique;

            var script = unique.Value;


            // Buttons
            EditScript.Click += (sender, e) => { WPFUtil.ShowUniqueChildWindow<EditScriptDialogNew>(x => x.Connect(manager, unique), x => x.Script.HasValue(out var y) && y == unique, false, (85.0, 85.0)); };

            DuplicateScript.Click += (sender, e) =>
            {
                _OnDuplicate.OnNext(Unit.Default);
            };


            ElapsedTime.Visibility = Visibility.Collapsed;
            TimingPopup.SetResourceReference(Control.BackgroundProperty, "Background-1");
            TimingPopup.SetResourceReference(ColorZoneAssist.BackgroundProperty, "Background-1");
            // Switches between Consolas and the Proxima resource font, based on the current
            // family's source name.
            ToggleFontStyle.Click += (sender, e) => { Progress.FontFamily = Progress.FontFamily.Source == "Consolas" ? (FontFamily)FindResource("Proxima") : new FontFamily("Consolas"); };
            ToggleTimestamps.Click += ToggleTimestampVisibility;
            // Together with the next line, this keeps the font size between 11 and 19.
            IncreaseFontSize.Click += (sender, e) => { if (Progress.FontSize < 19) Progress.FontSize += 1; };
            DecreaseFontSize.Click += (sender, e) => { if (Progress.FontSize > 11) Progress.FontSize -= 1; };


            // Keeps the pane header (when a pane was given) and the title in step with the script
            // name. The subscription is disposed when the view closes.
            script.NameChanges.ObserveOnWPF().Subscribe(name =>
            {
                if (pane != null) { pane.Header = name; }
                ScriptName.Text = name;
            }).DisposeOnClose(this);


            OutputTimer.Tick +=
                (sender, e) =>
                {
                    // Takes at most 100 lines per tick, so about 1000 lines per second are shown.
                    // Any remaining lines wait for later ticks.
                    const int MaxBatch = 100;
                    var list = new List<string>();
                    {
                        for (int i = 0; i < MaxBatch; i++)
                        {
                            if (!OutputQueue.TryDequeue(out var line)) { break; }
                            list.Add(line);
                        }
                        if (list.Any())
                        {
                            // The scroll position is sampled before the append, so the view
                            // follows new output only if the user was already at the bottom.
                            Progress_WriteLine(list.ToImmutableList(), ProgressIsScrolledToEnd);
                        }
                    }
                };
            OutputTimer.Start();


            Run.ClickWait(async () =>
            {
                PollingStopped = false;
                try
                {
                    // Stopping polling and delaying it are alternatives. The toggle takes priority
                    // over the delay text.
                    if (PollingStopToggle.IsChecked.Value)
                    {
                        OutputQueue.Enqueue("Stopping device polling.");
                        PollingStopped = true;
                        manager.DeviceManager.Devices.ForEach(x => x.Value.StopPolling());
                        OutputQueue.Enqueue("Stopped device polling successfully.");
                    }
                    else
                    {
                        // Applies a delay only for a positive integer that is not already applied.
                        // For example, "250" adds 250 ms to every device's polling rate.
                        if (PollingDelay.Text.ParseInt().HasValue(out var pollingDelay) && pollingDelay > 0 && !PollingDelayed)
                        {
                            OutputQueue.Enqueue("Delaying device polling rates by " + pollingDelay.ToString() + " ms.");

                            manager.DeviceManager.Devices.ForEach(x => x.Value.PollingRate = x.Value.PollingRate.AddMilliseconds(pollingDelay));

                            PollingDelayed = true;
                            OutputQueue.Enqueue("Delayed device polling rates successfully.");
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure here is reported, but the handler still goes on to start the
                    // script.
                    manager.MessageManager.ShowOK(e.CombinedMessage("Failed to set device polling delay before starting script."), "Message");
                }
                ;
                try
                {


                    // Needed to safely check existence of ScriptState without race condition
                    if (ScriptState.HasValue(out var scriptStateVal))
                    {

                        manager.MessageManager.ShowOK("Script already running.", "Message");
                        return;

                    }
                    else if (RunningTopLevelScripts.Contains(script))
                    {
                        // Declining undoes whichever polling change was made above before
                        // returning, so devices are not left stopped or slowed.
                        var result = manager.MessageManager.ShowYesNo("This Script is already running in another window. Running a Script multiple times may produce strange results. Continue anyway?", "Confirm");
                        if (!result.Yes)
                        {
                            if (PollingStopped)
                            {
                                manager.DeviceManager.Devices.ForEach(x => x.Value.StartPolling(true));
                                PollingStopped = false;
                                OutputQueue.Enqueue("Device polling resumed.");
                            }
                            if (PollingDelayed && PollingDelay.Text.ParseInt().HasValue(out var delay))
                            {
                                manager.DeviceManager.Devices.ForEach(x => x.Value.PollingRate = x.Value.PollingRate.Subtract(TimeSpan.FromMilliseconds(delay)));
                                OutputQueue.Enqueue("Device polling rates reset to original value.");
                                PollingDelayed = false;
                            }
                            return;
                        }
                    }

                    // The script is registered before its task starts and removed in the finally
                    // block below, whatever the outcome.
                    RunningTopLevelScripts = RunningTopLevelScripts.Add(script);


                    var cancelSource = new CancellationTokenSource();
                    // The session is consumed on a task-pool thread. Each progress message is only
                    // enqueued, because the text box may be touched only from the UI thread. The
                    // task ends when the session completes, and cancellation surfaces as
                    // OperationCanceledException when it is awaited.
                    var task = Task.Run(async () =>
                        await
                        (
                            script
                                .Run
                                (
                                    cancelSource.Token
                                )
                                .Session
                                .SubscribeAwait(progress => OutputQueue.Enqueue(progress.Message))
                        )
                    );

                    // Stores the run state and swaps Run for Cancel, so a second click while
                    // running is refused by the ScriptState check above.
                    ScriptState = (cancelSource, task);
                    Cancel.Visibility = Visibility.Visible;
                    Run.Visibility = Visibility.Collapsed;
                    ElapsedTime.Visibility = Visibility.Visible;
                    try
                    {
                        elapsedTime = TimeSpan.Zero;
                        // Adds one second per tick on the UI thread. For example, 90 ticks show
                        // "00:01:30", and 26 hours show "01.02:00:00".
                        elapsedTimeTicker = Observable.Interval(TimeSpan.FromSeconds(1)).ObserveOnWPF().Subscribe(x =>
                        {
                            elapsedTime = elapsedTime.AddSeconds(1);
                            ElapsedTimeText.Text = elapsedTime.Days > 0 ? elapsedTime.ToString(@"dd\.hh\:mm\:ss") : elapsedTime.ToString(@"hh\:mm\:ss");
                        });
                        await task;


                        // Blank lines set the completion notice apart from the script's own
                        // output.
                        OutputQueue.Enqueue("");
                        OutputQueue.Enqueue("Script complete.");
                        OutputQueue.Enqueue("");
                    }
                    catch (OperationCanceledException)
                    {
                        OutputQueue.Enqueue("");
                        OutputQueue.Enqueue("Script canceled.");
                        OutputQueue.Enqueue("");
                    }
                    catch (Exception e)
                    {
                        OutputQueue.Enqueue("");
                        OutputQueue.Enqueue(e.CombinedMessage("Error:"));
                        OutputQueue.Enqueue("");
                    }
                    finally
                    {
                        RunningTopLevelScripts = RunningTopLevelScripts.Remove(script);
                        // Resets the buttons, disposes the ticker and clears ScriptState. Because
                        // showErrors is false, a fault rethrown by the finished task is not shown
                        // a second time.
                        await CancelScript(false);



                        // Restarts the polling that was stopped before the run.
                        if (PollingStopped)
                        {
                            manager.DeviceManager.Devices.ForEach(x => x.Value.StartPolling(true));

                            OutputQueue.Enqueue("Device polling resumed.");
                        }
                        if (PollingDelayed)
                        {
                            // The delay to remove is parsed again from the current text. If the
                            // text no longer parses, PollingDelayed stays true and the next Run
                            // will not add another delay.
                            if (PollingDelay.Text.ParseInt().HasValue(out var pollingDelay))
                            {
                                manager.DeviceManager.Devices.ForEach(x => x.Value.PollingRate = x.Value.PollingRate.Subtract(TimeSpan.FromMilliseconds(pollingDelay)));
                                OutputQueue.Enqueue("Device polling rates reset to original value.");
                                PollingDelayed = false;
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    manager.MessageManager.ShowOK(e.CombinedMessage("Failed to start script."), "Message");
                }

            });

            // Resetting LineCount keeps truncation and the close prompt in line with the visible
            // text.
            Clear.Click += (sender, e) => { Progress.Clear(); LineCount = 0; };

            // Unlike the internal calls, the Cancel button reports failures to the user.
            Cancel.ClickWait(async () => { await CancelScript(true); });
        }
    

        /// <summary>
        /// Flips the flag and the button colour. Only lines appended afterwards get timestamps.
        /// </summary>
        private void ToggleTimestampVisibility(object sender, RoutedEventArgs e)
        {
            if (ShowTimestamps == true)
            {
                ToggleTimestamps.Foreground = _disabledBrush;
                ShowTimestamps = false;
            }
            else
            {
                ToggleTimestamps.Foreground = _enabledBrush;
                ShowTimestamps = true;
            }
        }


        /// <summary>
        /// Gets whether the UI is ready to close. Unless forceClose is true, if the UI returns false, a message will be displayed to the user.
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            // Short-circuits, so CloseNow runs only when CanClose returns true.
            return CanClose() && CloseNow();
        }

        /// <summary> Asks what Close asks, without closing; true when the view may close. </summary>
        public bool CanClose()
        {
            // ForceClose skips both confirmation prompts.
            if (!ForceClose.Value)
            {
                if (ScriptState.HasValue(out var _))
                {
                    var name = Script.Match(() => "<none>", x => x.Value.Name);
                    var result = Manager
                        .RequireValue("Manager was missing.")
                        .MessageManager.ShowYesNo("Script (" + name + ") is still running. Cancel and close anyway?", "Confirm");
                    if (!result.Yes)
                    {
                        return false;
                    }
                }
                else if (LineCount > 3)
                {
                    var result = Manager
                        .RequireValue("Manager was missing.")
                        .MessageManager.ShowYesNo("Discard output and close?", "Confirm");
                    if (!result.Yes) { return false; }
                }
            }
            return true;
        }

        private bool CloseNow()
        {
            // Signals Closed first, then stops the output timer, so no further lines are written.
            _Closed.OnNext(default);
            OutputTimer.Stop();
            // Not awaited, so Close returns at once while the script winds down.
            CancelScript(false); // Needed to exit badly behaved loop in Script that is checking for cancellation.
            return true;
        }

        /// <summary>
        /// Does nothing when no run is in progress. Otherwise it cancels, waits for the task to
        /// finish, and resets the view in all cases.
        /// </summary>
        private async Task CancelScript(bool showErrors = true)
        {
            if (ScriptState.HasValue(out var value))
            {
                try
                {
                    elapsedTime = TimeSpan.Zero;
                    elapsedTimeTicker?.Dispose();
                    // The token is signalled first, and the task is then awaited so the UI resets
                    // only after the script has actually stopped.
                    value.Item1.Cancel();
                    await value.Item2;


                }
                catch (OperationCanceledException)
                {

                }
                catch (Exception e)
                {
                    // Without showErrors, a failure is swallowed and the view still resets in the
                    // finally block.
                    if (showErrors) { Manager.RequireValue("Manager was missing.").MessageManager.ShowOK(e.CombinedMessage("Failed to cancel Script."), "Message"); }
                }
                finally
                {
                    ScriptState = Option<(CancellationTokenSource, Task)>.None;
                    Cancel.Visibility = Visibility.Collapsed;
                    Run.Visibility = Visibility.Visible;
                    ElapsedTime.Visibility = Visibility.Collapsed;
                }
            }
        }


        /// <summary>
        /// Appends lines to the output, optionally scrolling to the end.
        /// </summary>
        /// <param name="lines"></param>
        /// <param name="scrollToEnd"></param>
        private void Progress_WriteLine(ImmutableList<string> lines, bool scrollToEnd = false)
        {
            // Counts the incoming lines before any timestamps are added.
            LineCount += lines.Count;
            if (ShowTimestamps)
            {
                // Blank and whitespace-only lines stay unstamped, so the spacer lines around
                // status messages remain empty.
                lines = lines.Select(z => string.IsNullOrWhiteSpace(z) ? z : $"[{DateTime.Now:M/d/yy hh:mm:ss tt}] {z}").ToImmutableList();
            }
            Progress.AppendText(string.Join(Environment.NewLine, lines) + Environment.NewLine);
            if (scrollToEnd) { Progress.ScrollToEnd(); }
            if (LineCount > 2000)
            { // Truncate text to 1,000 lines if above 2,000 lines
                int toRemove = 1000;
                // Example: at 2050 lines, the first 1000 lines of the text are dropped, a banner
                // line is put in front, and LineCount becomes 1050. The banner itself is not
                // counted and falls within the next 1000 lines to be removed.
                Progress.Text = string.Join(Environment.NewLine, new[] { $"---------- Script history is limited to 1k - 2k lines ----------" }.Concat(Progress.Text.Split(Environment.NewLine).Skip(toRemove)));
                LineCount -= toRemove;
            }
        }

    }
}
