/*
 * Plots the series of one chart as running lines. Connect subscribes to the chart's name and
 * change streams. On each change it rebuilds the lines with ShowSeries and starts a timer whose
 * ticks call Read one after another. The points Read returns come back to the WPF thread and are
 * appended to the data sets ShowSeries made. Close only pushes a signal on Closed, and the
 * subscriptions are tied to it through DisposeOnClose.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cyvira.Core.Charts;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using Telerik.Windows.Controls;

namespace FlowVision.Views
{
    /// <summary>
    /// A live chart: every ChartRate (one second when none) each series' value is read and drawn
    /// against the seconds since the view opened; any change of the chart or its series starts the
    /// lines afresh.
    /// </summary>
    public partial class ChartView : UserControl, IClose
    {
        private readonly Subject<Unit> _Closed = new Subject<Unit>();

        public Option<Unique<Chart>> Chart { get; private set; }
        public Option<TimeSpan> ChartRate { get; private set; }
        public IObservable<Unit> Closed => _Closed.AsObservable();
        public Locked<bool> ForceClose { get; } = LockedUtil.Locked(false);

        public ChartView()
        {
            InitializeComponent();
        }

        public void Connect(AppManagerFV manager, RadPane pane, Unique<Chart> unique, Option<TimeSpan> chartRate)
        {
            Chart = unique;
            ChartRate = chartRate;
            // A None rate falls back to one second.
            var rate = chartRate.Match(() => TimeSpan.FromSeconds(1), x => x);
            // Taken once, so after a change the rebuilt lines keep the same time axis: a change at
            // 30 s starts the new lines at about 31, not at 0.
            var start = DateTime.Now;

            unique.Value.NameChanges.ObserveOnWPF().Subscribe(name => pane.Header = name).DisposeOnClose(this);
            // ObserveOnWPF before ShowSeries puts the control rebuild on the UI thread. Concat
            // runs the reads one at a time in tick order, so a slow read holds back later ticks.
            // Switch drops the previous timer on each change, so old lines get no more points.
            unique.Value.Changes.All().ObserveOnWPF()
                .Select(_ => ShowSeries(unique.Value.Series))
                .Select(lines => Observable.Interval(rate)
                    .Select(_ => Observable.FromAsync(() => Read(lines, (DateTime.Now - start).TotalSeconds)))
                    .Concat())
                .Switch()
                .ObserveOnWPF()
                .Subscribe(points =>
                {
                    foreach (var (data, x, y) in points)
                    {
                        // Each point carries its own data set, so it lands on the line it was read
                        // for.
                        data.Append(x, y);
                    }
                }).DisposeOnClose(this);
        }

        /// <summary>
        /// Empties the surface and legend, then gives each series a fresh data set, one line and
        /// one legend entry in list order.
        /// </summary>
        private List<(ChartSeries Series, XyDataSeries<double, double> Data)> ShowSeries(ImmutableList<ChartSeries> series)
        {
            Surface.RenderableSeries.Clear();
            Legend.Children.Clear();
            // A FIFO data set keeps only the newest 1000 points; at one per second that is about
            // 16 minutes of history.
            var lines = series.Select(x => (x, new XyDataSeries<double, double> { SeriesName = x.Name, FifoCapacity = 1000 })).ToList();
            foreach (var (s, data) in lines)
            {
                // Copies the model colour channel by channel into a WPF colour, which the line and
                // the legend text share.
                var color = System.Windows.Media.Color.FromArgb(s.Color.A, s.Color.R, s.Color.G, s.Color.B);
                Surface.RenderableSeries.Add(new FastLineRenderableSeries { DataSeries = data, Stroke = color });
                Legend.Children.Add(new TextBlock { Text = s.Name, Foreground = new SolidColorBrush(color), Margin = new Thickness(0, 0, 12, 0) });
            }
            return lines;
        }

        /// <summary> A value that cannot be read now (device gone, no answer) leaves a gap. </summary>
        private static async Task<List<(XyDataSeries<double, double>, double, double)>> Read(List<(ChartSeries Series, XyDataSeries<double, double> Data)> lines, double seconds)
        {
            var points = new List<(XyDataSeries<double, double>, double, double)>();
            foreach (var (series, data) in lines)
            {
                try
                {
                    points.Add((data, seconds, await series.Value.GetValue()));
                }
                catch (Exception)
                {
                }
            }
            return points;
        }

        public bool Close()
        {
            _Closed.OnNext(Unit.Default);
            return true;
        }
    }
}
