/*
 * Shows one user event: its name, a log of progress and error messages, and controls to edit,
 * duplicate, start, stop and clear it. Connect must run once on the UI thread to wire everything
 * up. Messages arrive on any thread into a concurrent queue, and a render-priority timer drains
 * them every 100 ms into the log, which is trimmed as it grows. Close asks for confirmation when
 * more than three lines are logged unless ForceClose is set, then signals Closed and stops the
 * timer.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Services;
using Cyvira.Core.UserEvents;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using Cyvira.WPF.Views.Dialogs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace Cyvira.WPF.Views
{
	public partial class UserEventView : UserControl, IDuplicate, IClose
	{
		// Properties.

		public IObservable<Unit> OnDuplicate { get { return ObservableUtil.OnTaskPool(_OnDuplicate); } }

		private readonly Subject<Unit> _OnDuplicate = new Subject<Unit>();

		public Option<Unique<UserEvent>> UserEvent { get { return _UserEvent.Value; } }

		private readonly Locked<Option<Unique<UserEvent>>> _UserEvent = LockedUtil.Locked(Option<Unique<UserEvent>>.None);

		public bool ShowDuplicateButton
		{
			get { return DuplicateUserEvent.Visibility == Visibility.Visible; }
			set { DuplicateUserEvent.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
		}

		public Locked<bool> ForceClose { get; } = LockedUtil.Locked(false);

		private bool ProgressIsScrolledToEnd
		{
			// True when within about one line of the bottom, line height being font size times
			// line spacing; e.g. extent 1000, viewport 200, font 12, spacing 1.2 gives a threshold
			// of 785.6.
			get { return Progress.VerticalOffset > Progress.ExtentHeight - Progress.ViewportHeight - Progress.FontSize * Progress.FontFamily.LineSpacing; }
		}

		// Construction.

		public UserEventView()
		{
			InitializeComponent();

			// Remembers whether the log was at its end when unloaded, so a later Loaded can scroll
			// back there.
			Unloaded += (sender, e) => { WasScrolledToEndOnUnload = ProgressIsScrolledToEnd; };
			Loaded += (sender, e) => { if (WasScrolledToEndOnUnload) Progress.ScrollToEnd(); };
		}

		public void Connect(AppManagerWPF manager, Unique<UserEvent> unique, RadPane pane = null)
		{
			// Throws unless called on the control's UI thread.
			Dispatcher.VerifyAccess();

			// Validate state.

			if (Connected) throw new InvalidOperationException("UI already connected.");
			Connected = true;

			// Store values.

			Manager = manager;
			Pane = pane;
			_UserEvent.Value = unique;
			var userEvent = unique.Value;

			// Events.

			EditUserEvent.Click += (sender, e) => { WPFUtil.ShowUniqueChildWindow<EditUserEventDialog>(x => x.Connect(manager, unique), x => x.UserEvent.HasValue(out var v) && ReferenceEquals(v, unique), false, (85d, 85d)); };
			DuplicateUserEvent.Click += (sender, e) => { _OnDuplicate.OnNext(Unit.Default); };
			userEvent.NameChanges
				.ObserveOnWPF()
				.Subscribe(name =>
				{
					Pane?.Also(x => { x.Header = name; });
					UserEventName.Text = name;
				})
				.DisposeOnClose(this);
			// Not marshalled to WPF; the concurrent queue lets producer threads enqueue while the
			// timer dequeues on the UI thread.
			userEvent.Progress
				.Subscribe(x => { OutputQueue.Enqueue(x.Message); })
				.DisposeOnClose(this);
			userEvent.Status
				.ObserveOnWPF()
				.Subscribe(x => { if (x is UserEventError error) OutputQueue.Enqueue(error.Error.CombinedMessage("Error:")); });
			OutputTimer.Tick += (sender, e) =>
			{
				var messages = new List<string>();
				// Takes at most 100 messages per tick, about 1000 per second at the 100 ms
				// interval; the rest wait for later ticks.
				for (var i = 0; i < 100; i++)
				{
					if (OutputQueue.TryDequeue(out var message)) messages.Add(message);
					else break;
				}
				// Scroll position is measured before appending, so the view follows new output
				// only if the user was already at the end.
				if (messages.Any()) AppendProgress(messages.ToImmutableList(), scrollToEnd: ProgressIsScrolledToEnd);
			};
			OutputTimer.Start();
			Clear.Click += (sender, e) =>
			{
				Progress.Clear();
				// Resetting the count also means closing no longer asks for confirmation.
				LineCount = 0;
			};
			userEvent.EnabledChanges.ObserveOnWPF().Subscribe(x => { ToggleUserEvent.IsChecked = x; });
			ToggleUserEvent.Checked += (sender, e) => { userEvent.Start(); };
			ToggleUserEvent.Unchecked += (sender, e) =>
			{
				// Stop is awaited on the thread pool so the UI thread is not blocked; a failure is
				// reported through the message manager.
				Task.Run(async () =>
				{
					try
					{
						await userEvent.Stop();
					}
					catch (Exception error)
					{
						manager.MessageManager.ShowOK(error.CombinedMessage("Failed to stop Event loop."), "Message");
					}
				});
			};
		}

		public bool Close()
		{
			// CloseNow runs only after CanClose agrees.
			return CanClose() && CloseNow();
		}

		/// <summary> Asks what Close asks, without closing; true when the view may close. </summary>
		public bool CanClose()
		{
			// Manager is only needed on the prompting path, which is reached when output exceeds
			// three lines and closing isn't forced.
			if (!ForceClose.Value && LineCount > 3 && !Manager.RequireValue("Manager was missing.").MessageManager.ShowYesNo("Discard output and close?", "Confirm").Yes) return false;
			return true;
		}

		private bool CloseNow()
		{
			_Closed.OnNext(Unit.Default);
			OutputTimer.Stop();
			return true;
		}
		private readonly ConcurrentQueue<string> OutputQueue = new ConcurrentQueue<string>();
		private readonly DispatcherTimer OutputTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(100) };

		// Close.

		public IObservable<Unit> Closed { get { return ObservableUtil.OnTaskPool(_Closed); } }

		private readonly Subject<Unit> _Closed = new Subject<Unit>();

		// Fields.

		private bool WasScrolledToEndOnUnload;
		private int LineCount;
		private RadPane Pane;
		private Option<AppManagerWPF> Manager;
		private bool Connected;

		// Functions - Manipulation.

		private void AppendProgress(ImmutableList<string> lines, bool scrollToEnd = false)
		{
			LineCount += lines.Count;
			Progress.AppendText(string.Join(Environment.NewLine, lines) + Environment.NewLine);
			if (scrollToEnd) Progress.ScrollToEnd();

			// Past 2000 lines the oldest 1000 are dropped and a notice line is prepended; e.g.
			// 2050 counted lines become 1050, the notice line itself not being counted.
			if (LineCount > 2000)
			{
				var trim = 1000;
				Progress.Text = string.Join(Environment.NewLine, Progress.Text.Split(Environment.NewLine).Skip(trim).Prepend("---------- Event history is limited to 1k - 2k lines ----------"));
				LineCount -= trim;
			}
		}
	}
}
