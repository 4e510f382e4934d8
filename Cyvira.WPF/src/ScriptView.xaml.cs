/*
 * Runs one script in a WPF view, shows its progress messages in a text box, and asks for
 * confirmation before closing while a run is active or output is present. Connect wires everything
 * once: the buttons, name updates, and a 100 ms render-priority timer. The timer drains a
 * concurrent queue that the script's background task fills. Run starts the script on the thread
 * pool and stores its cancel source and task in ScriptState. When the run completes, is canceled
 * or fails, it queues a status message and calls CancelScript, which clears that state. Close
 * signals Closed, stops the timer and cancels any run.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Scripts;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using Cyvira.WPF.Views.Dialogs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace Cyvira.WPF.Views
{

    #region ScriptView

    public partial class ScriptView : IDuplicate, IClose
    {
        #region Static

        /// <summary>
        /// Static, so it is shared by every ScriptView. It holds scripts started from any view so
        /// that a second run of the same script prompts first; the immutable list is replaced on
        /// each add or remove.
        /// </summary>
        private static ImmutableList<Script> RunningTopLevelScripts = ImmutableList<Script>.Empty;

        #endregion

        #region Fields

        /// <summary>
        /// Sampled on Unloaded and used on Loaded, so a view shown again jumps back to the end only
        /// if it was at the end before.
        /// </summary>
        private bool WasScrolledToEndOnUnload = false;
        /// <summary>
        /// Lines appended since the last Clear or trim. It drives the trimming in
        /// AppendProgressLines and the discard prompt in Close when above 3.
        /// </summary>
        private int LineCount = 0;

        private readonly Subject<Unit> _OnDuplicate = new Subject<Unit>();
        private readonly Locked<Option<Unique<Script>>> _Script = LockedUtil.Locked(Option<Unique<Script>>.None);
        /// <summary>
        /// Filled from the script's background task and drained on the UI thread by OutputTimer,
        /// which keeps the script from touching the text box directly.
        /// </summary>
        private readonly ConcurrentQueue<string> OutputQueue = new ConcurrentQueue<string>();
        private readonly DispatcherTimer OutputTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(100) };

        private RadPane? Pane;
        /// <summary>
        /// Holds a value only while a run is active in this view; CancelScript resets it to
        /// default.
        /// </summary>
        private Option<(CancellationTokenSource, Task)> ScriptState = default;

        private Option<AppManagerWPF> Manager = default;
        private bool Connected = false;

        #endregion

        #region Public

        public IObservable<Unit> OnDuplicate => _OnDuplicate.OnTaskPool();

        public Option<Unique<Script>> Script => _Script.Value;

        public bool ShowDuplicateButton
        {
            get => DuplicateScript.Visibility == Visibility.Visible;
            set => DuplicateScript.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        #region Ctor

        public ScriptView()
        {
            InitializeComponent();

            Unloaded += (sender, e) =>
            {
                WasScrolledToEndOnUnload = ProgressIsScrolledToEnd;
            };

            Loaded += (sender, e) =>
            {
                if (WasScrolledToEndOnUnload) Progress.ScrollToEnd();
            };
        }

        #endregion

        #region Misc

        /// <summary>
        /// True when the offset is within about one line of the bottom. For example, extent 1000,
        /// viewport 400, font size 12 and line spacing 1.2 give a threshold of 585.6, so an offset
        /// of 590 counts as at the end.
        /// </summary>
        private bool ProgressIsScrolledToEnd => Progress.VerticalOffset > (Progress.ExtentHeight - Progress.ViewportHeight - Progress.FontSize * Progress.FontFamily.LineSpacing);

        #endregion

        #region UI Connection

        public void Connect(AppManagerWPF manager, Unique<Script> unique, RadPane? pane = null)
        {
            Dispatcher.VerifyAccess();
            // Connect may run only once, because a second call would register every handler again.
            if (Connected) throw new InvalidOperationException("UI already connected.");
            Connected = true;

            Manager = manager;
            Pane = pane;
            _Script.Value = unique;

            var script = unique.Value;

            void editScript()
            {
                // Reuses an open edit dialog for the same Unique instance, compared by reference,
                // instead of opening another.
                WPFUtil.ShowUniqueChildWindow<EditScriptDialog>(x => x.Connect(manager, unique), x => x.Script.HasValue(out var s) && ReferenceEquals(s, unique), false, (85, 85));
            }

            EditScript.Click += (sender, e) => editScript();

            void duplicateScript()
            {
                _OnDuplicate.OnNext(Unit.Default);
            }

            DuplicateScript.Click += (sender, e) => duplicateScript();

            script.NameChanges.ObserveOnWPF().Subscribe(name =>
            {
                if (Pane != null) Pane.Header = name;
                ScriptName.Text = name;
            }).DisposeOnClose(this);


            // Each tick moves at most 100 lines and leaves the rest for later ticks. Scroll
            // position is checked before appending, so the box follows new output only if the user
            // was already at the end.
            OutputTimer.Tick += (sender, e) =>
            {
                var newLines = new List<string>();
                for (int i = 0; i < 100 /*limit batch size*/; i++)
                {
                    if (!OutputQueue.TryDequeue(out var line)) break;
                    newLines.Add(line);
                }
                if (newLines.Any()) AppendProgressLines(newLines.ToImmutableList(), ProgressIsScrolledToEnd);
            };
            OutputTimer.Start();

            async Task runScript()
            {
                try
                {
                    // Only one run per view; ScriptState having a value means a run is active.
                    if (ScriptState.HasValue(out var x))
                    {
                        manager.MessageManager.ShowOK("Script already running.", "Message");
                        return;
                    }

                    // If the user continues, the script appears twice in the list, and each run's
                    // Remove in the finally block takes out one occurrence.
                    if (RunningTopLevelScripts.Contains(script) && !manager.MessageManager.ShowYesNo("This Script is already running in another window. Running a Script multiple times may produce strange results. Continue anyway?", "Confirm").Yes) return;
                    RunningTopLevelScripts = RunningTopLevelScripts.Add(script);

                    var cancelSource = new CancellationTokenSource();

                    async Task runSession()
                    {
                        await script.Run(cancelSource.Token).Session.SubscribeAwait(progress => OutputQueue.Enqueue(progress.Message));
                    }

                    // Task.Run keeps the script and its subscription off the UI thread; progress
                    // only reaches the view through OutputQueue.
                    var scriptTask = Task.Run(runSession);
                    ScriptState = (cancelSource, scriptTask);

                    try
                    {
                        await scriptTask;

                        // Blank lines set the status message apart from the script's own output.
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
                    catch (Exception ex)
                    {
                        OutputQueue.Enqueue("");
                        OutputQueue.Enqueue(ExceptionUtil.CombinedMessage(ex, "Error:"));
                        OutputQueue.Enqueue("");
                    }
                    finally
                    {
                        RunningTopLevelScripts = RunningTopLevelScripts.Remove(script);

                        // By now the task has ended, so this mainly resets ScriptState so Run
                        // works again. Errors are suppressed because they were already reported
                        // above.
                        await CancelScript(showErrors: false);
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures outside the inner handlers, such as those raised while
                    // starting the run.
                    manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to start script."), "Message");
                }
            }

            WPFUtil.ClickWait(Run, runScript);

            WPFUtil.ClickWait(Cancel, () => CancelScript());

            Clear.Click += (sender, e) =>
            {
                Progress.Clear();
                LineCount = 0;
            };
        }

        /// <summary>
        /// Does nothing when no run is active. The source is canceled and the task awaited, so
        /// ScriptState is cleared only after the task has finished. A cancellation exception is
        /// expected and ignored.
        /// </summary>
        private async Task CancelScript(bool showErrors = true)
        {
            if (ScriptState.HasValue(out var x))
            {
                try
                {
                    x.Item1.Cancel();

                    await x.Item2;
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    if (showErrors) Manager.RequireValue("Manager was missing.").MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to cancel Script."), "Message");
                }
                finally
                {
                    ScriptState = default;
                }
            }
        }

        private void AppendProgressLines(ImmutableList<string> lines, bool scrollToEnd = false)
        {
            LineCount += lines.Count;

            Progress.AppendText(string.Join(Environment.NewLine, lines) + Environment.NewLine);
            if (scrollToEnd) Progress.ScrollToEnd();

            // Once over 2000 lines, the first 1000 are dropped and a marker is prepended. For
            // example, 2050 counted lines become 1050, and the marker is not counted.
            if (LineCount > 2000)
            {
                var limit = 1000;
                Progress.Text = string.Join(Environment.NewLine, Progress.Text.Split(Environment.NewLine, StringSplitOptions.None).Skip(limit).Prepend("---------- Script history is limited to 1k - 2k lines ----------"));
                LineCount -= limit;
            }
        }

        #endregion

        #region IClose

        public Locked<bool> ForceClose { get; } = LockedUtil.Locked(false);

        private readonly Subject<Unit> _Closed = new Subject<Unit>();
        public IObservable<Unit> Closed => _Closed.OnTaskPool();

        /// <summary>
        /// Returns false if the user declines. With ForceClose set, the view closes without asking.
        /// </summary>
        public bool Close()
        {
            if (!ForceClose.Value)
            {
                if (ScriptState.HasValue(out var x))
                {
                    string getScriptName() => Script.Match(() => "<none>", y => y.Value.Name);
                    if (!Manager.RequireValue("Manager was missing.").MessageManager.ShowYesNo($"Script ({getScriptName()}) is still running. Cancel and close anyway?", "Confirm").Yes) return false;
                }
                else if (LineCount > 3 && !Manager.RequireValue("Manager was missing.").MessageManager.ShowYesNo("Discard output and close?", "Confirm").Yes) return false;
            }

            _Closed.OnNext(Unit.Default);

            OutputTimer.Stop();

            // Not awaited, so Close returns at once; cancel errors are never shown here.
            _ = CancelScript(false);

            return true;
        }

        #endregion
    }

    #endregion
}
