// Stand-in for SciChart WPF (not served by NuGet): a surface that draws its line series as polylines over the axes' visible ranges; the licence-key setter does nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;

[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.Axes")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.RenderableSeries")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Data.Model")]

namespace SciChart.Data.Model
{
    public interface IRange
    {
        IComparable Min { get; }
        IComparable Max { get; }
    }

    public class TimeSpanRange : IRange
    {
        public TimeSpanRange(TimeSpan min, TimeSpan max)
        {
            Min = min;
            Max = max;
        }

        public TimeSpan Min { get; }
        public TimeSpan Max { get; }
        public TimeSpan Diff => Max - Min;
        IComparable IRange.Min => Min;
        IComparable IRange.Max => Max;
    }

    public class DoubleRange : IRange
    {
        public DoubleRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }
        public double Max { get; }
        public double Diff => Max - Min;
        IComparable IRange.Min => Min;
        IComparable IRange.Max => Max;
    }

    public class DateRange : IRange
    {
        public DateRange(DateTime min, DateTime max)
        {
            Min = min;
            Max = max;
        }

        public DateTime Min { get; }
        public DateTime Max { get; }
        public TimeSpan Diff => Max - Min;
        IComparable IRange.Min => Min;
        IComparable IRange.Max => Max;
    }
}

namespace SciChart.Charting.Model.DataSeries
{
    public interface IDataSeries
    {
        string SeriesName { get; set; }
        int Count { get; }
        IList XValues { get; }
        IList YValues { get; }
        event EventHandler DataSeriesChanged;
    }

    public class XyDataSeries<TX, TY> : IDataSeries where TX : IComparable where TY : IComparable
    {
        private readonly List<TX> xValues = new List<TX>();
        private readonly List<TY> yValues = new List<TY>();

        public string SeriesName { get; set; }
        public int? FifoCapacity { get; set; }
        public int Count => xValues.Count;
        public IList XValues => xValues;
        public IList YValues => yValues;
        public event EventHandler DataSeriesChanged;

        public void Append(TX x, TY y)
        {
            xValues.Add(x);
            yValues.Add(y);
            if (FifoCapacity.HasValue && xValues.Count > FifoCapacity.Value)
            {
                xValues.RemoveRange(0, xValues.Count - FifoCapacity.Value);
                yValues.RemoveRange(0, yValues.Count - FifoCapacity.Value);
            }
            DataSeriesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Clear()
        {
            xValues.Clear();
            yValues.Clear();
            DataSeriesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace SciChart.Charting.Visuals.Axes
{
    /// <summary>
    /// Axes here only report ranges that are set on them and draw nothing themselves; SciChart axes
    /// also auto-range, zoom and render ticks and labels.
    /// </summary>
    public abstract class AxisBase : FrameworkElement
    {
        public static readonly DependencyProperty VisibleRangeProperty = DependencyProperty.Register(
            nameof(VisibleRange), typeof(IRange), typeof(AxisBase),
            new PropertyMetadata(null, (d, e) => ((AxisBase)d).VisibleRangeChanged?.Invoke(d, EventArgs.Empty)));

        public IRange VisibleRange
        {
            get { return (IRange)GetValue(VisibleRangeProperty); }
            set { SetValue(VisibleRangeProperty, value); }
        }

        public event EventHandler VisibleRangeChanged;
    }

    public class NumericAxis : AxisBase
    {
    }

    public class DateTimeAxis : AxisBase
    {
    }

    public class TimeSpanAxis : AxisBase
    {
        public static readonly DependencyProperty VisibleRangePointProperty = DependencyProperty.Register(
            nameof(VisibleRangePoint), typeof(Point), typeof(TimeSpanAxis),
            new PropertyMetadata(new Point(), (d, e) =>
            {
                var point = (Point)e.NewValue;
                ((TimeSpanAxis)d).VisibleRange = new TimeSpanRange(TimeSpan.FromTicks((long)point.X), TimeSpan.FromTicks((long)point.Y));
            }));

        public Point VisibleRangePoint
        {
            get { return (Point)GetValue(VisibleRangePointProperty); }
            set { SetValue(VisibleRangePointProperty, value); }
        }
    }
}

namespace SciChart.Charting.Visuals.Axes.LabelProviders
{
    public interface ITickLabelViewModel
    {
        string Text { get; set; }
    }

    public class DefaultTickLabelViewModel : ITickLabelViewModel
    {
        public string Text { get; set; }
    }

    public class NumericLabelProvider
    {
        public virtual ITickLabelViewModel CreateDataContext(IComparable dataValue)
        {
            return UpdateDataContext(new DefaultTickLabelViewModel(), dataValue);
        }

        public virtual ITickLabelViewModel UpdateDataContext(ITickLabelViewModel labelDataContext, IComparable dataValue)
        {
            labelDataContext.Text = Convert.ToString(dataValue, CultureInfo.CurrentCulture);
            return labelDataContext;
        }
    }
}

namespace SciChart.Charting.Visuals.Annotations
{
    /// <summary>
    /// Empty in this stub, and SciChartSurface here has no annotation collection, so nothing
    /// derived from this is placed on a chart, unlike SciChart, whose annotations are positioned in
    /// data coordinates.
    /// </summary>
    public abstract class AnnotationBase : ContentControl
    {
    }
}

namespace SciChart.Charting.Visuals.RenderableSeries
{
    public abstract class BaseRenderableSeries : FrameworkElement
    {
        public static readonly DependencyProperty DataSeriesProperty = DependencyProperty.Register(
            nameof(DataSeries), typeof(IDataSeries), typeof(BaseRenderableSeries),
            new PropertyMetadata(null, (d, e) =>
            {
                var series = (BaseRenderableSeries)d;
                if (e.OldValue is IDataSeries oldData)
                {
                    oldData.DataSeriesChanged -= series.OnDataSeriesChanged;
                }
                if (e.NewValue is IDataSeries newData)
                {
                    newData.DataSeriesChanged += series.OnDataSeriesChanged;
                }
                series.OnDataSeriesChanged(d, EventArgs.Empty);
            }));

        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            nameof(Stroke), typeof(Color), typeof(BaseRenderableSeries),
            new PropertyMetadata(Colors.SteelBlue, (d, e) => ((BaseRenderableSeries)d).OnDataSeriesChanged(d, EventArgs.Empty)));

        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
            nameof(StrokeThickness), typeof(int), typeof(BaseRenderableSeries),
            new PropertyMetadata(1, (d, e) => ((BaseRenderableSeries)d).OnDataSeriesChanged(d, EventArgs.Empty)));

        public IDataSeries DataSeries
        {
            get { return (IDataSeries)GetValue(DataSeriesProperty); }
            set { SetValue(DataSeriesProperty, value); }
        }

        public Color Stroke
        {
            get { return (Color)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        public int StrokeThickness
        {
            get { return (int)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        internal event EventHandler Changed;

        private void OnDataSeriesChanged(object sender, EventArgs e)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class FastLineRenderableSeries : BaseRenderableSeries
    {
    }
}

namespace SciChart.Charting.Visuals
{
    public class SciChartSurface : Control
    {
        public static readonly DependencyProperty XAxisProperty = DependencyProperty.Register(
            nameof(XAxis), typeof(AxisBase), typeof(SciChartSurface), new PropertyMetadata(null, OnAxisChanged));

        public static readonly DependencyProperty YAxisProperty = DependencyProperty.Register(
            nameof(YAxis), typeof(AxisBase), typeof(SciChartSurface), new PropertyMetadata(null, OnAxisChanged));

        public SciChartSurface()
        {
            RenderableSeries.CollectionChanged += OnSeriesCollectionChanged;
        }

        /// <summary>
        /// Ignores the key entirely, whereas SciChart uses it to license the chart controls at
        /// runtime.
        /// </summary>
        public static void SetRuntimeLicenseKey(string key)
        {
        }

        public AxisBase XAxis
        {
            get { return (AxisBase)GetValue(XAxisProperty); }
            set { SetValue(XAxisProperty, value); }
        }

        public AxisBase YAxis
        {
            get { return (AxisBase)GetValue(YAxisProperty); }
            set { SetValue(YAxisProperty, value); }
        }

        public ObservableCollection<BaseRenderableSeries> RenderableSeries { get; } = new ObservableCollection<BaseRenderableSeries>();

        private static void OnAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var surface = (SciChartSurface)d;
            if (e.OldValue is AxisBase oldAxis)
            {
                oldAxis.VisibleRangeChanged -= surface.Redraw;
            }
            if (e.NewValue is AxisBase newAxis)
            {
                newAxis.VisibleRangeChanged += surface.Redraw;
            }
            surface.InvalidateVisual();
        }

        private void OnSeriesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (BaseRenderableSeries series in e.OldItems ?? new List<BaseRenderableSeries>())
            {
                series.Changed -= Redraw;
            }
            foreach (BaseRenderableSeries series in e.NewItems ?? new List<BaseRenderableSeries>())
            {
                series.Changed += Redraw;
            }
            InvalidateVisual();
        }

        private void Redraw(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// Draws only the background and one polyline per series, with no axes, tick labels or
        /// gridlines, unlike SciChart. Every series is scaled by the single XAxis and YAxis. A
        /// series whose axis has no VisibleRange is fitted to its own minimum and maximum, so two
        /// series with different data scales overlap rather than sharing one scale.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var area = new Rect(RenderSize);
            drawingContext.DrawRectangle(Background ?? Brushes.Transparent, null, area);
            drawingContext.PushClip(new RectangleGeometry(area));
            foreach (var series in RenderableSeries)
            {
                var data = series.DataSeries;
                if (data == null || data.Count < 2)
                {
                    continue;
                }
                var xs = data.XValues.Cast<object>().Select(ToDouble).ToList();
                var ys = data.YValues.Cast<object>().Select(ToDouble).ToList();
                var (xMin, xMax) = Limits(XAxis, xs);
                var (yMin, yMax) = Limits(YAxis, ys);
                var points = xs.Zip(ys, (x, y) => new Point(
                    (x - xMin) / (xMax - xMin) * area.Width,
                    area.Height - (y - yMin) / (yMax - yMin) * area.Height)).ToList();
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    context.BeginFigure(points[0], false, false);
                    context.PolyLineTo(points.Skip(1).ToList(), true, false);
                }
                drawingContext.DrawGeometry(null, new Pen(new SolidColorBrush(series.Stroke), series.StrokeThickness), geometry);
            }
            drawingContext.Pop();
        }

        private static (double, double) Limits(AxisBase axis, List<double> values)
        {
            var range = axis?.VisibleRange;
            double min = range != null ? ToDouble(range.Min) : values.Min();
            double max = range != null ? ToDouble(range.Max) : values.Max();
            return max > min ? (min, max) : (min - 1, min + 1);
        }

        private static double ToDouble(object value)
        {
            switch (value)
            {
                case DateTime date:
                    return date.Ticks;
                case TimeSpan span:
                    return span.Ticks;
                default:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
