/*
 * A WPF window that binds a device's control optimization view model, plots its setpoint and flow
 * series, and uses tab clicks to switch among three pages. When the view model reports an
 * optimization start, the time axis runs a chained animation that keeps sliding its visible range
 * toward the latest chart point. When it reports a stop, the animation is removed and the range
 * returns to the last five seconds. Connect must run on the window's dispatcher thread, and
 * closing the window stops scrolling and disposes the view model.
 */
using Cyvira.Core.Data.ControlOptimization;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;
using FlowVision.ViewModels;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;

namespace FlowVision.Views.Dialogs
{
	public partial class ControlOptimizationDialog : Window
	{
		public Option<Unique<Device>> Device => _Device.Value;
		private ControlOptimizationViewModel viewModel;
		private readonly Locked<Option<Unique<Device>>> _Device = LockedUtil.Locked(Option<Unique<Device>>.None);
		/// <summary>
		/// Fraction of the visible span placed before the target time. With a 5 s span and a target
		/// of 10 s, the range becomes 5.5–10.5 s before the lead shift is added.
		/// </summary>
		private double TrackPosition = 0.9;
		private PointAnimation TrackAnimation;
		private DateTime? _animationStartTime;
		private IDisposable? _animationDisposable;

		RadPane _pane = new RadPane();

		public ControlOptimizationDialog()
		{
			InitializeComponent();
		}

		public void Connect(AppManagerFV manager, Unique<Device> unique)
		{
			// Throws if called from a thread other than the window's.
			Dispatcher.VerifyAccess();

			_Device.Value = unique;

			viewModel = new ControlOptimizationViewModel(manager, unique);

			CloseButton.Click += (sender, e) =>
			{
				Close();
			};

			Closed += (sender, e) =>
			{
				// Stop scrolling and release the view model however the window is closed.
				StopTrackAnimation();
				viewModel.Dispose();
			};

			viewModel
				.OnOptimizationStarted
				.ObserveOnWPF()
				.Select(x => true)
				.Subscribe(StartTrackAnimation)
				.DisposeOnWindowClose(this);

			viewModel
				.OnOptimizationStopped
				.Select(_ => Unit.Default)
				.ObserveOnWPF()
				.Subscribe(ResetRange)
				.DisposeOnWindowClose(this);


			viewModel.DisposeOnWindowClose(this);

			OptimizeTab.Click += (sender, e) => ShowPage(OptimizePage);
			CheckResponseTab.Click += (sender, e) => ShowPage(CheckResponsePage);
			TipsTab.Click += (sender, e) => ShowPage(TipsPage);
			ShowPage(OptimizePage);

			Chart.RenderableSeries.Add(new FastLineRenderableSeries { DataSeries = viewModel.SetpointSeries, Stroke = Colors.Gray });
			Chart.RenderableSeries.Add(new FastLineRenderableSeries { DataSeries = viewModel.FlowSeries, Stroke = Colors.SteelBlue });

			DataContext = viewModel;
		}

		private void ShowPage(Grid page)
		{
			// Exactly one page is visible and the others are collapsed.
			foreach (var p in new[] { OptimizePage, CheckResponsePage, TipsPage })
			{
				p.Visibility = p == page ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		private void ResetRange(Unit unit)
		{
			if (TimeAxis is null)
			{
				return;
			}

			StopTrackAnimation();
		}

		private void StartTrackAnimation(bool reset = false)
		{
			if (TimeAxis is null)
			{
				return;
			}

			if (TimeAxis.VisibleRange is null)
			{
				TimeAxis.VisibleRange = new TimeSpanRange(TimeSpan.FromSeconds(-5), TimeSpan.Zero);
			}

			// Subsequent steps, started from Completed, use the default false and so follow the
			// view model's latest point.
			var to = reset ? TimeSpan.Zero : ((ControlOptimizationViewModel)DataContext).LatestChartPoint;
			var dividerMs = TimeSpan.FromSeconds(2.5);
			var range = (TimeSpanRange)TimeAxis.VisibleRange;
			var diff = range.Diff;
			var newMin = to - (diff) * TrackPosition;
			var newMax = newMin + diff;
			var oldMin = range.Min;
			var oldMax = range.Max;

			// The point stores min and max ticks as X and Y. The target is shifted forward by the
			// 2.5 s duration, so the 5.5–10.5 s example ends at 8–13 s.
			TrackAnimation = new PointAnimation()
			{
				From = new Point(oldMin.Ticks, oldMax.Ticks),
				To = new Point(newMin.Ticks + dividerMs.Ticks, newMax.Ticks + dividerMs.Ticks),
				Duration = dividerMs
			};

			// Each finished step starts the next from the current range. StopTrackAnimation sets
			// TrackAnimation to null, which ends the chain.
			TrackAnimation.Completed += (sender, e) =>
			{
				if (TrackAnimation is not null)
				{
					StartTrackAnimation();
				}
			};

			TimeAxis.BeginAnimation(TimeSpanAxis.VisibleRangePointProperty, TrackAnimation);
		}

		private void StopTrackAnimation()
		{
			if (TimeAxis is null)
			{
				return;
			}

			TrackAnimation = null;

			// Removing the animation first lets the plain VisibleRange assignment take effect.
			TimeAxis.BeginAnimation(TimeSpanAxis.VisibleRangePointProperty, null);
			TimeAxis.VisibleRange = new TimeSpanRange(TimeSpan.FromSeconds(-5), TimeSpan.Zero);
		}
	}
}
