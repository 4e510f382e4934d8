/*
 * Edits an existing chart series, or creates a new one, on a chart. Connect fills the inputs from
 * the series when one is given and keeps the hex color box, preview swatch and color picker in
 * step. It also builds a numeric value editor for the series value. Apply checks the name and
 * color, generating a name from the value expression when the name box is empty. It then either
 * updates the series in place or adds a new series to the chart, and Delete removes an existing
 * series. Connect must be called once, on the UI thread.
 */
using Cyvira.Core.Charts;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using FlowVision.Model;
using Cyvira.WPF.Views.Nodes;
using MaterialDesignThemes.Wpf;
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FlowVision.Views.Dialogs
{
    public partial class EditChartSeriesDialogNew : Window
    {
        /// <summary>
        /// Palette for new series, picked by position; Connect reads only its length, to wrap the
        /// index.
        /// </summary>
        private static readonly Color[] DefaultColors = new Color[]
        {
            WPFUtil.HexColor("#6439e5"),
            WPFUtil.HexColor("#3163d8"),
            WPFUtil.HexColor("#378811"),
            WPFUtil.HexColor("#53c6ef"),
            WPFUtil.HexColor("#e91451"),
            WPFUtil.HexColor("#ce7e2b"),
            WPFUtil.HexColor("#3dd188"),
            WPFUtil.HexColor("#852405"),
            WPFUtil.HexColor("#c20da6"),
            WPFUtil.HexColor("#9dc721"),
            WPFUtil.HexColor("#fce26c"),
            WPFUtil.HexColor("#e28de2"),
            WPFUtil.HexColor("#212773"),
            WPFUtil.HexColor("#d9592b"),
            WPFUtil.HexColor("#42fe00"),
        };
        /// <summary>
        /// Palette in System.Drawing form, which is the form ChartSeries stores; it holds 15
        /// entries, as DefaultColors does.
        /// </summary>
        private static readonly System.Drawing.Color[] DefaultDrawingColors = new System.Drawing.Color[]
        {
            System.Drawing.Color.FromArgb(0xFF, 0x64, 0x39, 0xe5),
            System.Drawing.Color.FromArgb(0xFF, 0x31, 0x63, 0xd8),
            System.Drawing.Color.FromArgb(0xFF, 0x37, 0x88, 0x11),
            System.Drawing.Color.FromArgb(0xFF, 0x53, 0xc6, 0xef),
            System.Drawing.Color.FromArgb(0xFF, 0xe9, 0x14, 0x51),
            System.Drawing.Color.FromArgb(0xFF, 0xce, 0x7e, 0x2b),
            System.Drawing.Color.FromArgb(0xFF, 0x3d, 0xd1, 0x88),
            System.Drawing.Color.FromArgb(0xFF, 0x85, 0x24, 0x05),
            System.Drawing.Color.FromArgb(0xFF, 0xc2, 0x0d, 0xa6),
            System.Drawing.Color.FromArgb(0xFF, 0x9d, 0xc7, 0x21),
            System.Drawing.Color.FromArgb(0xFF, 0xfc, 0xe2, 0x6c),
            System.Drawing.Color.FromArgb(0xFF, 0xe2, 0x8d, 0xe2),
            System.Drawing.Color.FromArgb(0xFF, 0x21, 0x27, 0x73),
            System.Drawing.Color.FromArgb(0xFF, 0xd9, 0x59, 0x2b),
            System.Drawing.Color.FromArgb(0xFF, 0x42, 0xfe, 0x00),
        };

        /// <summary>
        /// Set by the first Connect call; a second call throws so handlers are not attached twice.
        /// </summary>
        private bool Connected;

        /// <summary>
        /// The series passed to Connect, or None when a new series is being added.
        /// </summary>
        public Option<ChartSeries> ChartSeries => _ChartSeries.Value;
        private readonly Locked<Option<ChartSeries>> _ChartSeries = LockedUtil.Locked(Option<ChartSeries>.None);

        public EditChartSeriesDialogNew()
        {
            InitializeComponent();
        }

        /// <summary>
        /// index is used only to pick a default color when series is None.
        /// </summary>
        public void Connect(AppManagerFV manager, Chart chart, Option<ChartSeries> series, int index)
        {
            Dispatcher.VerifyAccess();

            if (Connected) { throw new InvalidOperationException("UI already connected."); }
            Connected = true;

            _ChartSeries.Value = series;

            series.IfSome(x => { SeriesName.Text = x.Name; });
            CloseButton.Click += (sender, e) => { Close(); };

            SeriesColor.TextChanged += (sender, e) =>
            {
                try
                {
                    // Hex text that fails to parse throws, and the error is ignored, so the
                    // preview keeps its last color while the user is still typing.
                    SeriesColorPreview.Fill = WPFUtil.HexBrush(SeriesColor.Text);
                }
                catch { }
            };

            // Picker changes and mouse releases inside the popup are merged and throttled, so
            // dragging writes the hex box only after a 250 ms pause, back on the UI thread.
            // Writing the box fires the TextChanged handler above, which refreshes the preview.
            // The subscription ends when the window closes.
            Observable.Merge(
                ObservableUtil.ToUnit(
                    Observable.FromEventPattern<RoutedPropertyChangedEventHandler<Color>, RoutedPropertyChangedEventArgs<Color>>(
                        h => SeriesColorPicker.ColorChanged += h,
                        h => SeriesColorPicker.ColorChanged -= h)),
                ObservableUtil.ToUnit(
                    Observable.FromEventPattern<MouseButtonEventHandler, MouseButtonEventArgs>(
                        h => SeriesColorPopup.PreviewMouseLeftButtonUp += h,
                        h => SeriesColorPopup.PreviewMouseLeftButtonUp -= h)))
                .Throttle(TimeSpan.FromMilliseconds(250))
                .ObserveOnWPF()
                .Subscribe(_ => { SeriesColor.Text = WPFUtil.ToHex(SeriesColorPicker.Color); })
                .DisposeOnWindowClose(this);

            // Cycles the palette by index, so index 17 gives 17 % 15 = 2, the third entry.
            var initialColor = series.Match(
                () => DefaultDrawingColors[index % DefaultColors.Length],
                x => x.Color);
            // Converts the System.Drawing color into the WPF color type the picker uses.
            SeriesColorPicker.Color = Color.FromArgb(initialColor.A, initialColor.R, initialColor.G, initialColor.B);
            SeriesColorPick.Click += (sender, e) => { SeriesColorPopup.IsOpen = !SeriesColorPopup.IsOpen; };

            // A new series starts with the manager's default numeric value type; an existing one
            // starts from its current value.
            var numericNode = new NumericDynamicValueNode(depth: 0, manager,
                initial: series.Match(
                    () => new TypedOption<UserValue<double>>(manager.NodeManagerFV.DefaultNumericValueType),
                    x => TypedOption.From(x.Value)));
            Value.Children.Add(numericNode.Element);

            Cancel.Click += (sender, e) => { Close(); };

            // Delete applies only to an existing series, so it is hidden when adding one.
            Delete.Visibility = series.HasValue(out _) ? Visibility.Visible : Visibility.Collapsed;
            // chart.Series is replaced by the collection Remove returns, then the dialog closes;
            // for a new series the click does nothing.
            Delete.Click += (sender, e) => { series.IfSome(x => { chart.Series = chart.Series.Remove(x); Close(); }); };

            Apply.ClickWait(
                async () =>
                {
                    try
                    {
                        string name = SeriesName.Text;
                        // Only a truly empty box triggers auto-naming, so a name of spaces skips
                        // it and is rejected by the whitespace check below.
                        bool autoGenerateName = string.IsNullOrEmpty(name);
                        var value = numericNode.UserValue();
                        if (autoGenerateName)
                        {
                            // When GenerateName yields None, the dialog stays open and the user
                            // has to type a name.
                            if (!(await value.GenerateName()).HasValue(out string generatedName))
                            {
                                manager.MessageManager.ShowOK("Failed to auto-generate name; it is likely the expression is too complicated. Please set the name manually.", "Message");
                                return;
                            }
                            name = generatedName;
                        }
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            manager.MessageManager.ShowOK("Name cannot be empty.", "Message");
                            return;
                        }
                        string colorText = SeriesColor.Text;
                        if (string.IsNullOrWhiteSpace(colorText))
                        {
                            manager.MessageManager.ShowOK("Color cannot be empty.", "Message");
                            return;
                        }
                        System.Drawing.Color color;
                        try
                        {
                            var col = WPFUtil.HexColor(colorText);
                            // Converted to System.Drawing form, alpha included, because that is
                            // what ChartSeries holds.
                            color = System.Drawing.Color.FromArgb(col.A, col.R, col.G, col.B);
                        }
                        catch (Exception ex)
                        {
                            manager.MessageManager.ShowOK($"Color not valid: {ex.Message}", "Message");
                            return;
                        }
                        // An existing series is changed in place, and AutoGenerateName records
                        // whether its name came from the expression.
                        if (series.HasValue(out var mSeries))
                        {
                            mSeries.Name = name;
                            mSeries.Value = value;
                            mSeries.Color = color;
                            mSeries.AutoGenerateName = autoGenerateName;
                        }
                        else
                        {
                            // A new series is appended, and chart.Series takes the collection Add
                            // returns.
                            chart.Series = chart.Series.Add(new ChartSeries(name, value, color, autoGenerateName));
                        }

                        Close();
                    }
                    catch (Exception ex)
                    {
                        manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, $"Failed to save changes."), "Message");
                    }
                });
        }
    }
}
