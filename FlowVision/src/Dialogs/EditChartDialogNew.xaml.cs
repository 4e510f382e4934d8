/*
 * Runs a WPF dialog for editing one chart: its name, and the ordered list of series it plots.
 * Connect wires every button to handlers that share the chart, the manager and the dialog's
 * panels, so it must run once, on the UI thread, before the dialog is used. The visible panel acts
 * as the dialog's mode: series list, import choice, log picker or device picker. The Import button
 * turns the ticked logs or devices into new series and puts them ahead of the existing ones. The
 * Apply button writes the name and the listed series back to the chart. Deleting the chart goes
 * through the chart manager.
 */
using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyvira.Core.Charts;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Logs;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.Core.Values.Devices;
using Cyvira.WPF.Util;
using FlowVision.Model;
using FlowVision.ViewModels;
using System.Drawing;
using System.IO;

namespace FlowVision.Views.Dialogs
{
    public partial class EditChartDialogNew : Window
    {
        private static readonly System.Windows.Media.Color[] DefaultColors = new[]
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
        /// Colour table for imported series. The import handler draws random indexes into it, so
        /// its length sets the range of the draw.
        /// </summary>
        private static readonly System.Drawing.Color[] DefaultDrawingColors = new[]
        {
         Color.FromArgb(255, 100, 57, 229),
         Color.FromArgb(255, 49, 99, 216),
         Color.FromArgb(255, 55, 136, 17),
         Color.FromArgb(255, 83, 198, 239),
         Color.FromArgb(255, 233, 20, 81),
         Color.FromArgb(255, 206, 126, 43),
         Color.FromArgb(255, 61, 209, 136),
         Color.FromArgb(255, 133, 36, 5),
         Color.FromArgb(255, 194, 13, 166),
         Color.FromArgb(255, 157, 199, 33),
         Color.FromArgb(255, 252, 226, 108),
         Color.FromArgb(255, 226, 141, 226),
         Color.FromArgb(255, 33, 39, 115),
         Color.FromArgb(255, 217, 89, 43),
         Color.FromArgb(255, 66, 254, 0),
        };

        /// <summary>
        /// Set by the first call to Connect. Any later call throws.
        /// </summary>
        private bool Connected;

        public Option<Unique<Chart>> Chart => _Chart.Value;
        /// <summary>
        /// Holds the chart being edited. It is None until Connect stores it, and the Chart property
        /// reads it from here.
        /// </summary>
        private readonly Locked<Option<Unique<Chart>>> _Chart = LockedUtil.Locked(Option<Unique<Chart>>.None);
        /// <summary>
        /// Both commands are created in Connect and cast their parameter to ChartSeries. Any other
        /// parameter type fails the cast.
        /// </summary>
        public ICommand EditSeriesCommand { get; set; }
        public ICommand DeleteSeriesCommand { get; set; }

        /// <summary>
        /// Initialize the edit chart dialog.
        /// </summary>
        public EditChartDialogNew()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Connect the edit chart dialog UI to the chart view model.
        /// </summary>
        public void Connect(AppManagerFV manager, Unique<Chart> unique)
        {
            // All the panel and control changes below need the dispatcher thread, so calls from
            // any other thread fail here.
            this.Dispatcher.VerifyAccess();
            if (Connected) throw new InvalidOperationException("UI already connected.");
            Connected = true;

            _Chart.Value = unique;
            var chart = unique.Value;
            EditSeriesCommand = new RelayCommand(x => EditSeries((ChartSeries)x));
            DeleteSeriesCommand = new RelayCommand(x => DeleteSeries((ChartSeries)x));

            // The dialog opens in series-list mode: the list and Apply are shown, and the import
            // and picker panels are hidden.
            ImportSelectPanel.Visibility = System.Windows.Visibility.Collapsed;
            Apply.Visibility = System.Windows.Visibility.Visible;
            Import.Visibility = System.Windows.Visibility.Collapsed;

            SeriesSelectionPanel.Visibility = System.Windows.Visibility.Visible;
            DeviceSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
            LogSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
           
            // Connect name field.
            ChartName.Text = chart.Name;

            // Connect close button.
            CloseButton.Click += (sender, e) => { this.Close(); };


            // Connect display of series.
            WPFUtil.DisposeOnWindowClose(chart.SeriesChanges
                .ObserveOnWPF()
                .Subscribe(x =>
                {
                    // Clearing the source before assigning it makes the list rebind, even when the
                    // new value is the same list reference.
                    Series.ItemsSource = null;
                    Series.ItemsSource = x;
                }), this);

            // Clearing the selection first makes EditSelectedSeries open the series editor with no
            // series. The editor then gets the list count as its index, so a new series goes at
            // the end.
            WPFUtil.ClickWait(AddSeries, () => TaskUtil.From(() =>
            {
                try
                {
                    Series.SelectedItem = null;
                    EditSelectedSeries();
                }
                catch (Exception ex)
                {
                    manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to add Chart Series."), "Message");
                }
            }));

            WPFUtil.ClickWait(Import, async () =>
            {
                // Collects the imported series. They are placed before the chart's existing series
                // below.
                var newSeries = new List<ChartSeries>();

                var random = new Random();
                // Starting at 0 means the first draw of index 0 also gets a second draw.
                var lastColorIndex = 0;



                // The log picker being visible decides the import source. Otherwise the ticked
                // devices are used.
                if (LogSelectionPanel.Visibility == System.Windows.Visibility.Visible)
                {

                    // Only items the user ticked in the log list are imported. Every entry of each
                    // ticked log becomes its own series, named after the entry.
                    var logs = Logs.Items.OfType<Selectable<Unique<Log>>>()
                  .Where(x => x.IsSelected)
                  .Select(x => x.Value).ToList();

                    foreach(var item in logs)
                    {
                        var log = item.Value;
                        foreach(var entry in log.Entries)
                        {
                            var colorIndex = random.Next(0, DefaultDrawingColors.Length);
                            // A match with the previous colour is drawn again only once, so two
                            // series in a row can still get the same colour.
                            if (colorIndex == lastColorIndex) { colorIndex = random.Next(0, DefaultDrawingColors.Length); }
                            lastColorIndex = colorIndex;
                            var color = DefaultDrawingColors[colorIndex];
                            // Log series pass false as the last argument, while device series
                            // below pass true.
                            var series = new ChartSeries(entry.Name, entry.Value, color, false);
                            newSeries.Add(series);
                        }
                    }
                }
                else
                {
                    var devices = Devices.Items.OfType<Selectable<Unique<IDevice>>>()
                    .Where(x => x.IsSelected)
                    .Select(x => x.Value)
                    .ToList();



                    foreach (var device in devices)
                    {
                        // Only Device instances have a data frame to read. Other IDevice types add
                        // no series.
                        if (device.Value is Device)
                        {
                            // Reads the data frame description, passing 3 to Run. The await
                            // resumes on the click handler's context.
                            var dataFrameInfo = await ((Device)device.Value).DataFrame.ReadInfo.Run(3);

                            // Keeps only numeric statistics, and one entry per statistic name.
                            // When several entries share a name, DistinctBy keeps the first.
                            var info = dataFrameInfo.Info.Where(x => FeatureProperties.Statistics.IsNumeric(x.Statistic)).DistinctBy(x => x.Statistic.Name);
                            foreach (var item in info)
                            {
                                var unitstring = "";
                                if (item.Unit.HasValue(out var unit))
                                {
                                    // Splitting on invalid file-name characters and joining with
                                    // "_" swaps each such character for an underscore. For
                                    // example, a unit shown as "L/min" becomes "L_min".
                                    unitstring = string.Join("_", unit.DisplayName.Split(Path.GetInvalidFileNameChars()));
                                }
                                var namestring = string.Join("_", device.Value.NameOrDefault.Split(Path.GetInvalidFileNameChars()));
                                var statisticName = string.Join("_", item.Statistic.Name.Split(Path.GetInvalidFileNameChars()));
                                // No separator goes between the statistic and the unit. Device
                                // "Pump A", statistic "Flow" and unit "L/min" give "Pump
                                // A_FlowL_min", and the next line makes that "Pump_A_FlowL_min".
                                var combo = namestring + "_" + statisticName + unitstring;
                                combo = string.Join("_", combo.Split(' ', StringSplitOptions.None));

                                // Throws if the device is no longer registered with the device
                                // manager, which ends the whole import.
                                UserValue<DeviceReference> deviceReference = LoadID(device.ID);
                                var deviceValue = new StatisticValue(deviceReference, item.Statistic, item.Unit);
                                var colorIndex = random.Next(0, DefaultDrawingColors.Length);
                                if (colorIndex == lastColorIndex) { colorIndex = random.Next(0, DefaultDrawingColors.Length); }
                                lastColorIndex = colorIndex;
                                var color = DefaultDrawingColors[colorIndex];
                                var series = new ChartSeries(combo, deviceValue, color, true);
                                newSeries.Add(series);
                            }

                        }
                    }
                }

                // Existing series come after the new ones, so imported series show at the top of
                // the list.
                newSeries.AddRange(chart.Series);
                chart.Series = newSeries.ToImmutableList();

                // After an import the dialog goes back to series-list mode, and the device import
                // button is made visible again.
                AddDataFrameSeries.Visibility = System.Windows.Visibility.Visible;
                SeriesSelectionPanel.Visibility = System.Windows.Visibility.Visible;
                DeviceSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
                LogSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
                Apply.Visibility = System.Windows.Visibility.Visible;
                Import.Visibility = System.Windows.Visibility.Collapsed;
                ImportSeries.Visibility = System.Windows.Visibility.Visible;

            });

            // Wraps a device ID as a constant reference. The reference looks the device up through
            // the device manager each time it is resolved, rather than holding the device object.
            UserValue<DeviceReference> LoadID(Guid id)
            {
                var deviceManager = manager.DeviceManager;
                var customManager = manager.CustomValueManager;
                if (deviceManager.Devices.TryFind(x => x.ID == id).HasValue(out var device))
                {
                    // The found device is only used to check that it exists. The reference itself
                    // keeps just the ID and the lookup function.
                    return new ConstantDeviceValue(new DeviceReference(id, c => deviceManager.Find(c).Map(x => x.Value)));
                }
                else
                {
                    throw new Exception($"Device or Device Variable ID ({id}) was not found.");
                }
            }



            // In any picker or import-choice mode, Cancel goes back to the series list and
            // discards the selection. Only in series-list mode does it close the dialog.
            Cancel.Click += (sender, e) =>
            {
                if (ImportSelectPanel.Visibility == System.Windows.Visibility.Visible || DeviceSelectionPanel.Visibility == System.Windows.Visibility.Visible || LogSelectionPanel.Visibility == System.Windows.Visibility.Visible)
                {
                    ImportSelectPanel.Visibility = System.Windows.Visibility.Collapsed;
                    SeriesSelectionPanel.Visibility = System.Windows.Visibility.Visible;
                    LogSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
                    DeviceSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
                    Apply.Visibility = System.Windows.Visibility.Visible;
                    Import.Visibility = System.Windows.Visibility.Collapsed;
                    ImportSeries.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    this.Close();
                }
               

            };

            // Switches to the import-choice panel and hides Apply and Import until a source is
            // picked.
            WPFUtil.ClickWait(ImportSeries, async () =>
            {
                ImportSeries.Visibility = System.Windows.Visibility.Collapsed;
                ImportSelectPanel.Visibility = System.Windows.Visibility.Visible;
                SeriesSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
                DeviceSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
                LogSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
                Apply.Visibility=System.Windows.Visibility.Collapsed;
                Import.Visibility = System.Windows.Visibility.Collapsed;
            });

            WPFUtil.ClickWait(AddLogSeries, async () =>
            {
                ImportSelectPanel.Visibility = System.Windows.Visibility.Collapsed;
                SeriesSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
                DeviceSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
                LogSelectionPanel.Visibility = System.Windows.Visibility.Visible;
                Apply.Visibility = System.Windows.Visibility.Collapsed;
                Import.Visibility = System.Windows.Visibility.Visible;
                // The log list is rebuilt with nothing ticked each time this panel opens, so
                // earlier ticks are not kept.
                Logs.ItemsSource = manager.LogManager.Logs.Select(x => ObjectUtil.Selectable(x, false));

            });

            WPFUtil.ClickWait(AddDataFrameSeries, async () =>
            {
                ImportSelectPanel.Visibility = System.Windows.Visibility.Collapsed;
                SeriesSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
                DeviceSelectionPanel.Visibility = System.Windows.Visibility.Visible;
                LogSelectionPanel.Visibility = System.Windows.Visibility.Collapsed;
                Apply.Visibility = System.Windows.Visibility.Collapsed;
                Import.Visibility = System.Windows.Visibility.Visible;
                // Every registered device is listed with nothing ticked. The import handler skips
                // devices that are not Device instances.
                var devices = manager.DeviceManager.Devices.Select(x => x.Selectable(false));
                Devices.ItemsSource = devices;
            });


            WPFUtil.ClickWait(Delete, async () => 
            {
            
                try
                {
                    // The dialog returns only after the user answers. Any answer other than Yes
                    // leaves the chart untouched.
                    var conf = manager.MessageManager.ShowYesNo("Deleting a Chart will remove any windows displaying it. Continue?", "Confirm");

                    if (!conf.Yes) return;

                    // The chart is removed by its ID. The dialog closes only after the removal
                    // completes without an exception.
                    await manager.ChartManager.Remove(unique.ID);

                    Close();
                }
                catch (Exception ex)
                {
                    manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to delete Chart."), "Message");
                }


            });

            // Connect apply button.
            WPFUtil.ClickWait(Apply, () => TaskUtil.From(() =>
            {
                try
                {
                    // A name that is empty or only whitespace is refused, and the chart is left
                    // unchanged.
                    var name = ChartName.Text;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        manager.MessageManager.ShowOK("Must select non-empty Name.", "Message");
                        return;
                    }

                    chart.Name = name;
                    // Series are taken from the displayed list rather than from chart.Series, so
                    // the chart gets exactly the series shown, in the order shown.
                    chart.Series = Series.ItemsSource.OfType<ChartSeries>().ToImmutableList();
                    this.Close();
                }
                catch (Exception ex)
                {
                    manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to apply changes."), "Message");
                }
            }));


            // Opens the series editor for the selected series, or for no series when nothing is
            // selected. With no selection the editor gets the list count as its index, otherwise
            // it gets the selected index.
            void EditSelectedSeries()
            {
                var selectedSeries = Series.SelectedValue as ChartSeries;
                var selected = selectedSeries == null ? default(Option<ChartSeries>) : selectedSeries.Some();
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    // The predicate matches a child window by the series it edits. The cursor is
                    // reset both in the setup callback and in finally, so it comes back even if
                    // setup throws.
                    WPFUtil.ShowUniqueChildWindow<EditChartSeriesDialogNew>(x =>
                    {
                        var items = Series.ItemsSource.Cast<ChartSeries>().ToImmutableList();
                        x.Connect(manager, chart, selected, selected.Match(() => items.Count, c => Series.SelectedIndex));

                        Mouse.OverrideCursor = null;
                    }, x => x.ChartSeries == selected, true, (85d, 85d));
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }

            // ImmutableList.Remove drops the first equal item, and returns an equal list when the
            // series is missing. The list is then rebound to the chart's new series.
            void DeleteSeries(ChartSeries series)
            {
                try
                {
                    chart.Series = chart.Series.Remove(series);
                    Series.ItemsSource = chart.Series;
                }
                catch (Exception ex)
                {
                    manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to delete Series."), "Message");
                }
            }

            // Same as EditSelectedSeries, but the index comes from finding the given series in the
            // list, so it does not depend on the list's selection. IndexOf gives -1 when the
            // series is not in the list.
            void EditSeries(ChartSeries series)
            {
                var selected = series.Some();
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    WPFUtil.ShowUniqueChildWindow<EditChartSeriesDialogNew>(x =>
                    {
                        var items = Series.ItemsSource.Cast<ChartSeries>().ToImmutableList();
                        x.Connect(manager, chart, selected, selected.Match(() => items.Count, c => items.IndexOf(c)));

                        Mouse.OverrideCursor = null;
                    }, x => x.ChartSeries == selected, true, (85d, 85d));
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

    }
}
