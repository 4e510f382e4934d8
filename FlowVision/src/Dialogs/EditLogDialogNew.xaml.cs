/*
 * Provides the dialog for editing an existing log: its name, rate, type (CSV file or database),
 * timestamp format, elapsed-time column, CSV path and split, database connection and the list of
 * log entries. The constructor only builds the XAML, and Connect must then be called once on the
 * UI thread to fill the controls from the log and attach every handler as a closure over the
 * manager and the log's Unique wrapper. Buttons move the window between the options and series
 * view and an import view that lists charts or devices for building new entries. Entry changes are
 * made on immutable lists reassigned to Entries.ItemsSource, so the log itself is changed only
 * when Apply passes validation. Apply then either writes into the existing log object or asks
 * LogManager.Update to replace it with a new log of the chosen type under the same ID.
 */
using Cyvira.Core.Charts;
using Cyvira.Core.Data;
using Cyvira.Core.Database;
using Cyvira.Core.Devices;
using Cyvira.Core.Logs;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.Core.Values.Devices;
using Cyvira.WPF.Util;
using FlowVision.Model;
using FlowVision.ViewModels;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FlowVision.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for EditLogDialogNew.xaml
    /// </summary>
    public partial class EditLogDialogNew : Window
    {
        /// <summary>
        /// Set by Connect, so a second Connect call throws before any handler is attached twice.
        /// </summary>
        private bool Connected;

        /// <summary>
        /// Reads the wrapped log from the locked holder; it is None until Connect stores the log.
        /// </summary>
        public Option<Unique<Log>> Log => _Log.Value;

        /// <summary>
        /// Assigned in Connect; its parameter is cast to LogEntry, so a non-LogEntry argument
        /// throws InvalidCastException.
        /// </summary>
        public ICommand EditSeriesCommand { get; set; }      // currently selected series defined in Series User Control.

        /// <summary>
        /// Assigned in Connect; removes the LogEntry passed as the parameter from the displayed
        /// list.
        /// </summary>
        public ICommand DeleteSeriesCommand { get; set; }

        // Viewmodel-like code
        private readonly Locked<Option<Unique<Log>>> _Log = LockedUtil.Locked(Option<Unique<Log>>.None);

        /// <summary>
        /// Only builds the XAML controls; the dialog has no data or handlers until Connect runs.
        /// </summary>
        public EditLogDialogNew()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the controls from the log and attaches all handlers, which capture manager and
        /// unique for the life of the window.
        /// </summary>
        public void Connect(AppManagerFV manager, Unique<Log> unique)
        {
            // Throws when called off this window's dispatcher thread, because everything below
            // reads and writes controls.
            Dispatcher.VerifyAccess();

            if (Connected) throw new InvalidOperationException("UI already connected.");
            Connected = true;

            // Get Unique Log and Log
            _Log.Value = unique;
            // This is the same object held by unique, so edits ApplyChanges makes in place land
            // directly on the managed log.
            var log = unique.Value;

            // The commands forward to local functions defined later in Connect; the cast throws
            // for any parameter that is not a LogEntry.
            EditSeriesCommand = new RelayCommand(x => EditLogEntry((LogEntry)x));
            DeleteSeriesCommand = new RelayCommand(x => DeleteLogEntry((LogEntry)x));

            // Connect close button
            CloseButton.Click += (sender, e) => Close();

            // Initial state: log options and series list visible, import, device and chart panels
            // hidden, Apply shown and Import hidden.
            LogName.Text = log.Name;
            LogRate.TimeSpan = log.Rate;
            ImportSelectPanel.Visibility = Visibility.Collapsed;             // don't show the Import panel

            Apply.Visibility = Visibility.Visible;
            Import.Visibility = Visibility.Collapsed;
            SeriesSelectionPanel.Visibility = Visibility.Visible;
            DeviceSelectionPanel.Visibility = Visibility.Collapsed;
            ChartSelectionPanel.Visibility = Visibility.Collapsed;
            LogOptionsPanel.Visibility = Visibility.Visible;

            // Opens the import chooser and hides everything else, including Apply and Import, so
            // the user must pick charts, devices or Cancel next.
            ImportSeries.ClickWait(async () =>
            {
                ImportSeries.Visibility = Visibility.Collapsed;                  // don't show the Import button
                ImportSelectPanel.Visibility = Visibility.Visible;             // show the Import panel
                SeriesSelectionPanel.Visibility = Visibility.Collapsed;
                DeviceSelectionPanel.Visibility = Visibility.Collapsed;
                ChartSelectionPanel.Visibility = Visibility.Collapsed;
                LogOptionsPanel.Visibility = Visibility.Collapsed;
                Apply.Visibility = Visibility.Collapsed;
                Import.Visibility = Visibility.Collapsed;
            });

            // Log Type, if Type is CSVType, display csv options.
            LogType.SelectionChanged += (sender, e) =>
            {
                // SelectedValue is the Type from the items below; any other value leaves the CSV
                // and database panels as they are.
                if (LogType.SelectedValue is Type type)
                {
                    if (type == typeof(CSVLog))
                    {
                        CSVPanel.Visibility = Visibility.Visible;
                        CSVSplitPanel.Visibility = Visibility.Visible;
                        DBPanel.Visibility = Visibility.Collapsed;
                        DBConnectionType.Visibility = Visibility.Collapsed;
                    }
                    else if (type == typeof(DBLog))
                    {
                        CSVPanel.Visibility = Visibility.Collapsed;
                        CSVSplitPanel.Visibility = Visibility.Collapsed;
                        DBPanel.Visibility = Visibility.Visible;
                        DBConnectionType.Visibility = Visibility.Visible;
                    }
                }
            };

            // The handler is attached before the items and selection are set, so selecting the
            // log's type below shows its matching panels.
            LogType.SetItemsSource(new[]
            {
                typeof(CSVLog).Named("CSV File"),
                typeof(DBLog).Named("Database")
            });
            // SelectedValue is compared with the listed Type values, so the log's runtime type
            // selects either the CSV or the Database item.
            LogType.SelectedValue = log.GetType();

            // Custom timestamp format
            TimestampCustomFormatToggle.IsChecked = !string.IsNullOrWhiteSpace(log.CustomDateTimeFormat);
            // The text box gets the stored format even when it is blank; the toggle above is on
            // only for a non-blank format.
            TimestampCustomFormatTextbox.Text = log.CustomDateTimeFormat;

            // Append elapsed time steam
            AppendElapsedToggle.IsChecked = log.AppendElapsedTimeColumn;

            // CSV
            var csvLog = log as CSVLog;
            // For a database log csvLog is null, and the CSV fields keep their XAML defaults.
            if (csvLog is not null)
            {
                CSVPath.Text = csvLog.Path;
                SkipValidationToggle.IsChecked = csvLog.SkipValidation;
            }

            CSVPathBrowse.Click += (sender, e) =>
            {
                // Only chooses a path, suggesting the log name as the file name; no file is
                // created or written here.
                var saveFileDialog = new SaveFileDialog
                {
                    AddExtension = true,
                    FileName = LogName.Text,
                    DefaultExt = ".csv",
                    Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
                };
                // ShowDialog returns a nullable bool, and only true (the user confirmed) changes
                // the path.
                var result = saveFileDialog.ShowDialog(Application.Current.MainWindow);
                if (result == true)
                {
                    CSVPath.Text = saveFileDialog.FileName;
                }
            };

            // Checked and Unchecked both call the same method, which reads the toggle's current
            // state instead of relying on the event.
            CSVSplitToggle.Checked += (sender, e) =>
            {
                EnableDisableCSVSplit();
            };

            CSVSplitToggle.Unchecked += (sender, e) =>
            {
                EnableDisableCSVSplit();
            };

            // Both events go to one method that enables or clears the custom format box according
            // to the current state.
            TimestampCustomFormatToggle.Checked += (sender, e) =>
            {
                EnableDisableCustomTimestampFormat();
            };

            TimestampCustomFormatToggle.Unchecked += (sender, e) =>
            {
                EnableDisableCustomTimestampFormat();
            };
            
            // Both events route to the append-elapsed method, which reads the current IsChecked
            // value.
            AppendElapsedToggle.Checked += (sender, e) =>
            {
                EnableDisableAppendElapsedTime();
            };

            AppendElapsedToggle.Unchecked += (sender, e) =>
            {
                EnableDisableAppendElapsedTime();
            };

            // These handlers were attached first, so a change of IsChecked here also updates which
            // split controls are enabled. Without a split the rate still gets a 5-minute default,
            // so switching split on later has a starting value.
            if (csvLog is not null && csvLog.Split.HasValue(out var csvDuration))
            {
                CSVSplitToggle.IsChecked = true;
                CSVSplitRate.TimeSpan = csvDuration;
            }
            else
            {
                CSVSplitToggle.IsChecked = false;
                CSVSplitRate.TimeSpan = TimeSpan.FromMinutes(5);
            }

            // DB
            static Named<DBConnectionType> getNamedType(ValueTuple<DBConnectionType, string> x) => x.Item1.Named(x.Item2);

            // GetDescriptions yields (type, description) pairs, each turned into a Named item
            // showing the description.
            DBConnectionType.SetItemsSource(DBConnectionTypeUtil.GetDescriptions().Select(getNamedType));
            // Only a database log fills these fields; for a CSV log they stay empty until the user
            // switches type.
            if (log is DBLog dbLog)
            {
                DBConnectionType.SelectedValue = dbLog.DBConnectionType;
                DBConnectionString.Text = dbLog.DBConnectionString;
                DBTableName.Text = dbLog.TableName;
            }

            // Connect Connection String TextBox paste handler which removes CRLF and LF characters from pasted text.
            bool filter = true;
            // Replaces line breaks and tabs in pasted text with spaces: it cancels the paste, puts
            // the cleaned text on the clipboard, pastes again into the box, then puts the original
            // text back. The filter flag is cleared during this so the second paste reaches the
            // handler and passes through untouched. Example: "Server=a;\r\nDatabase=b" is pasted
            // as "Server=a; Database=b", because \r\n is listed first in the pattern and becomes a
            // single space.
            DataObject.AddPastingHandler(DBConnectionString, (sender, e) =>
            {
                if (filter)       // no recursion
                {
                    filter = false;   // specify no recursion
                    var data = e.DataObject.GetData(typeof(string)) as string;
                    // Non-string clipboard data gives null and pastes normally; the paste is
                    // redone only when the returned count is above zero.
                    if (data != null && StringUtil.RegexCountReplace(data, @"\r\n|\n\r|\t|\n|\r", " ", out var modifiedString) > 0)
                    {
                        e.CancelCommand();     // cancel the DataObject command
                        Clipboard.SetData(DataFormats.Text, modifiedString);
                        ApplicationCommands.Paste.Execute(null, DBConnectionString);
                        // Restores the user's original text so the clipboard is unchanged after
                        // the paste, though it is now set in the Text format.
                        Clipboard.SetData(DataFormats.Text, data);
                    }
                    filter = true;    // reenable filter
                }
            });


            // Launches the help page through ProcessUtil, wrapped in a task because ClickWait
            // expects one.
            DBConnectionStringHelp.ClickWait(() => TaskUtil.From(() => ProcessUtil.Launch($"https://www.connectionstrings.com/")), null);

            // Series, one entry per log series
            Entries.ItemsSource = log.Entries;

            // Wrapped in a task for ClickWait; AddNamingLogEntry shows its own message on failure.
            AddEntry.ClickWait(() => TaskUtil.From(AddNamingLogEntry), null);

            // Import
            Import.ClickWait(async () =>
            {
                var newSeries = new List<LogEntry>();
                if (ChartSelectionPanel.Visibility == Visibility.Visible)
                {
                    // The items are the Selectable wrappers created in AddChartSeries; only the
                    // checked ones are used.
                    var charts = Charts.Items.OfType<Selectable<Unique<Chart>>>().Where(x => x.IsSelected).Select(x => x.Value).ToList();
                    foreach (var unique in charts)
                    {
                        var chart = unique.Value;
                        foreach (var series in chart.Series)
                        {
                            // Fix series names, apply replacements.
                            var entryName = CleanName(series.Name);

                            // Chart entries reuse each series' existing value and pass false as
                            // the third argument, while device entries pass true.
                            newSeries.Add(new LogEntry(entryName, series.Value, false));
                        }
                    }
                }
                else
                {
                    // The Selectable wrappers come from AddDataFrameSeries; the rest of this
                    // branch handles only selected items whose value is a Device.
                    var devices = Devices.Items.OfType<Selectable<Unique<IDevice>>>().Where(x => x.IsSelected).Select(x => x.Value).ToList();   //those devices selected
                    foreach (var device in devices)
                    {
                        // if the device is of instrument type
                        if (device.Value is Device)
                        {
                            // The check above makes the cast safe; any other implementation is
                            // skipped. A failed read throws here and the whole import is abandoned
                            // with the error.
                            var frameInfo = await ((Device)device.Value).DataFrame.ReadInfo.Run(3);    // stats of the custom data frame
                            // Keeps numeric statistics only, and DistinctBy keeps the first info
                            // for each statistic name, so each statistic gives one entry per
                            // device.
                            foreach (var info in frameInfo.Info.Where(x => FeatureProperties.Statistics.IsNumeric(x.Statistic)).DistinctBy(x => x.Statistic.Name))
                            {
                                // Without a unit the name ends in an underscore. Example: device
                                // "Flow-Meter 1", statistic "Mean", unit "°C" gives
                                // "Flow_Meter_1_Mean_DegC".
                                var unit = "";
                                if (info.Unit.HasValue(out var measureUnit))
                                {
                                    unit = CleanName(measureUnit.DisplayName);
                                }

                                var deviceName = CleanName(device.Value.NameOrDefault);
                                var statisticName = CleanName(info.Statistic.Name);
                                var entryName = deviceName + "_" + statisticName + "_" + unit;
                                // Throws when the device ID is no longer in the device manager,
                                // which stops the whole import.
                                var deviceValue = GetDeviceValue(device.ID);    // returns DeviceReference
                                var statisticvalue = new StatisticValue(deviceValue, info.Statistic, info.Unit);
                                var entry = new LogEntry(entryName, statisticvalue, true);
                                newSeries.Add(entry);
                            }
                        }
                    }
                }

                // Imported entries go in front of the list currently shown, so entries added,
                // edited or deleted by hand since the dialog opened and earlier imports are kept.
                newSeries.AddRange(Entries.ItemsSource.OfType<LogEntry>());
                // The combined list replaces the displayed one; nothing is written to the log
                // until Apply.
                Entries.ItemsSource = newSeries;


                // Returns to the options and series view, with Apply available again and Import
                // hidden.
                AddDataFrameSeries.Visibility = Visibility.Visible;
                SeriesSelectionPanel.Visibility = Visibility.Visible;
                DeviceSelectionPanel.Visibility = Visibility.Collapsed;
                ChartSelectionPanel.Visibility = Visibility.Collapsed;
                LogOptionsPanel.Visibility = Visibility.Visible;
                Apply.Visibility = Visibility.Visible;
                Import.Visibility = Visibility.Collapsed;
                ImportSeries.Visibility = Visibility.Visible;
            });

            // Import from Charts
            AddChartSeries.ClickWait(async () =>
            {
                ImportSelectPanel.Visibility = Visibility.Collapsed;             // don't show the Import panel
                SeriesSelectionPanel.Visibility = Visibility.Collapsed;
                DeviceSelectionPanel.Visibility = Visibility.Collapsed;
                LogOptionsPanel.Visibility = Visibility.Collapsed;
                ChartSelectionPanel.Visibility = Visibility.Visible;

                Apply.Visibility = Visibility.Collapsed;
                Import.Visibility = Visibility.Visible;

                // Each chart is wrapped unselected, so the user must tick the charts to import.
                Charts.ItemsSource = manager.ChartManager.Charts.Select(x => x.Selectable(false));
            });

            // Import from Device outputs
            AddDataFrameSeries.ClickWait(async () =>
            {
                ImportSelectPanel.Visibility = Visibility.Collapsed;             // don't show the Import panel
                SeriesSelectionPanel.Visibility = Visibility.Collapsed;
                DeviceSelectionPanel.Visibility = Visibility.Visible;
                LogOptionsPanel.Visibility = Visibility.Collapsed;
                ChartSelectionPanel.Visibility = Visibility.Collapsed;

                Apply.Visibility = Visibility.Collapsed;
                Import.Visibility = Visibility.Visible;

                Devices.ItemsSource = manager.DeviceManager.Devices.Where(x => x.Value.Type != DeviceType.PressureController).Select(x => x.Selectable(false));    // list of all devices that are not a pressure controller.
            });

            // In any import state Cancel goes back to the options view without changing entries;
            // otherwise it closes the dialog and discards unapplied edits.
            Cancel.Click += (sender, e) =>
            {
                if (ImportSelectPanel.Visibility == Visibility.Visible || DeviceSelectionPanel.Visibility == Visibility.Visible || ChartSelectionPanel.Visibility == Visibility.Visible)
                {
                    ImportSelectPanel.Visibility = Visibility.Collapsed;
                    SeriesSelectionPanel.Visibility = Visibility.Visible;
                    LogOptionsPanel.Visibility = Visibility.Visible;
                    ChartSelectionPanel.Visibility = Visibility.Collapsed;
                    DeviceSelectionPanel.Visibility = Visibility.Collapsed;

                    Apply.Visibility = Visibility.Visible;
                    Import.Visibility = Visibility.Collapsed;
                    ImportSeries.Visibility = Visibility.Visible;
                }
                else
                {
                    Close();
                }
            };

            // Only checks that the ID exists in the device manager and throws when it does not.
            UserValue<DeviceReference> GetDeviceValue(Guid id)    // find the device that created the data frame and returns a device reference
            {
                var deviceManager = manager.DeviceManager;
                if (deviceManager.Devices.TryFind(x => x.ID == id).HasValue(out var device))   // found a device in device manager
                {
                    // The reference holds the ID and a lookup through the device manager instead
                    // of the device object, so the device is found again each time it is resolved.
                    return new ConstantDeviceValue(new DeviceReference(id, c => deviceManager.Find(c).Map(x => x.Value)));   // return a reference to device that created the data frame
                }

                throw new Exception($"Device or Device Variable ID ({id}) was not found.");   // otherwise ID is incorrect
            }

            // Asks for confirmation, removes the log by ID through the log manager and closes; any
            // failure is shown and the dialog stays open.
            async Task DeleteLog()   // to delete a log, and any scripts that use it.
            {
                try
                {
                    if (App.MessageManager.ShowYesNo("Deleting a Log will stop it and cause any existing Scripts or Events that use it to produce errors. Continue?", "Confirm").Yes)
                    {
                        await manager.LogManager.Remove(unique.ID);         //deletes the selected log
                        Close();
                    }
                }
                catch (Exception e)
                {
                    App.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(e, "Failed to delete Log."), "Message");
                }
            }
            Delete.ClickWait(DeleteLog, null);

            // Checks input in a fixed order: name, rate, type, custom format, then the
            // type-specific fields. Each failed check shows a message and returns before any field
            // of the log is written, so the dialog stays open with the log unchanged. Only a full
            // pass reaches Close.
            async Task ApplyChanges()     // get the current data and apply it to the log. 
            {
                try
                {
                    var name = LogName.Text;
                    if (string.IsNullOrWhiteSpace(name))    // must not be null or empty space
                    {
                        App.MessageManager.ShowOK("Must select non-empty Name.", "Message");
                        return;
                    }

                    if (!LogRate.TimeSpan.HasValue(out var rate))    // must not be null
                    {
                        App.MessageManager.ShowOK("Must select Rate.", "Message");
                        return;
                    }

                    // Snapshot of the displayed entries as an immutable list, shared by whichever
                    // log type is saved.
                    var entries = Entries.ItemsSource.OfType<LogEntry>().ToImmutableList();

                    if (LogType.SelectedValue is not Type logType)    // must not be null
                    {
                        App.MessageManager.ShowOK("Must select Log Type.", "Message");
                        return;
                    }

                    // When the toggle is off the format is not checked and the text box value is
                    // saved as it is.
                    if (TimestampCustomFormatToggle.IsChecked == true)
                    {
                        if (string.IsNullOrWhiteSpace(TimestampCustomFormatTextbox.Text))
                        {
                            App.MessageManager.ShowOK("Custom timestamp format cannot be blank", "Message");
                            return;
                        }

                        //check to see if the format string is valid
                        //there's no way to validate a format string other than attempting to use it
                        try
                        {
                            var date = DateTime.Now;
                            // Formatting the current time with the pattern is the test; an
                            // exception from ToString marks it invalid.
                            var formatted = date.ToString(TimestampCustomFormatTextbox.Text);
                        }
                        catch (Exception)
                        {
                            App.MessageManager.ShowOK($"Invalid custom timestamp format", "Message");
                            return;
                        }
                    }

                    // The CSV branch requires a path, and a split rate when split is on.
                    if (logType == typeof(CSVLog))      
                    {
                        var csvPath = CSVPath.Text;
                        var csvSplit = Option<TimeSpan>.None;
                        if (string.IsNullOrWhiteSpace(csvPath))
                        {
                            App.MessageManager.ShowOK("Must select a valid path to output CSV file.", "Message");
                            return;
                        }

                        if (CSVSplitToggle.IsChecked == true)
                        {
                            if (!CSVSplitRate.TimeSpan.HasValue(out var newSplitRate))
                            {
                                App.MessageManager.ShowOK("Must select Split Rate.", "Message");
                                return;
                            }

                            // Example: a split rate of 500 ms is rejected, while exactly one
                            // second is accepted.
                            if (newSplitRate < TimeSpan.FromSeconds(1))
                            {
                                
                                App.MessageManager.ShowOK("Split Rate must be at least one second.", "Message");
                                return;
                            }

                            csvSplit = newSplitRate;
                        }

                        // The shared fields are written to the current log object before the type
                        // check below.
                        log.Name = name;
                        log.Rate = rate;             // update log rate
                        log.Entries = entries;       // update log entries
                        log.AppendElapsedTimeColumn = AppendElapsedToggle.IsChecked == true;
                        log.CustomDateTimeFormat = TimestampCustomFormatTextbox.Text;
                        // Same type: CSV fields are written in place. Otherwise a new CSVLog with
                        // the same values replaces the log under the same ID through
                        // LogManager.Update.
                        if (log is CSVLog csvLog)         // if csv option selected
                        {
                            csvLog.Path = csvPath;       // assign values
                            csvLog.Split = csvSplit;
                            csvLog.SkipValidation = SkipValidationToggle.IsChecked == true;
                        }
                        else
                        {
                            await manager.LogManager.Update(unique.ID, new CSVLog(name, rate, entries, csvPath, csvSplit, SkipValidationToggle.IsChecked==true, TimestampCustomFormatTextbox.Text, AppendElapsedToggle.IsChecked==true));     // replace new csv log with old
                        }
                    }
                    else if (logType == typeof(DBLog))
                    {
                        // A null or missing selection fails the pattern and is reported as no
                        // database type.
                        if (DBConnectionType.SelectedValue is not DBConnectionType dbConnectionType)
                        {
                            App.MessageManager.ShowOK("Must select Database Type.", "Message");
                            return;
                        }
                        // The string is trimmed before the blank check, and the trimmed value is
                        // what gets stored.
                        var dbConnectionString = DBConnectionString.Text.Trim();
                        if (string.IsNullOrWhiteSpace(dbConnectionString))
                        {
                             App.MessageManager.ShowOK("Must select Connection String.", "Message");
                             return;
                        }

                        var dbTableName = DBTableName.Text;
                        if (string.IsNullOrWhiteSpace(dbTableName))
                        {
                             App.MessageManager.ShowOK("Must select Table Name.", "Message");
                             return;
                        }

                        // The anchors make the whole name match \w, so "flow_log2" passes and
                        // "flow-log" or "flow log" is rejected.
                        if (!Regex.Match(dbTableName, @"^\w+$").Success)
                        {
                            App.MessageManager.ShowOK("Table name can only contain letters, numbers, and underscores.", "Message");
                            return;
                        }

                        log.Name = name;
                        log.Rate = rate;
                        log.Entries = entries;
                        log.AppendElapsedTimeColumn = AppendElapsedToggle.IsChecked == true;
                        log.CustomDateTimeFormat = TimestampCustomFormatTextbox.Text;
                        // A database log is updated in place; a CSV log is replaced under the same
                        // ID by a new DBLog built from the same values.
                        if (log is DBLog dbLog)
                        {
                            dbLog.DBConnectionType = dbConnectionType;
                            dbLog.DBConnectionString = dbConnectionString;
                            dbLog.TableName = dbTableName;
                        }
                        else
                        {
                            await manager.LogManager.Update(unique.ID, new DBLog(name, rate, entries, dbConnectionType, dbConnectionString, dbTableName, TimestampCustomFormatTextbox.Text, AppendElapsedToggle.IsChecked == true));     // replace new db log with old log
                        }
                    }
                    else
                    {
                        // Reached only when the selected type is neither listed type; the catch
                        // below reports it.
                        throw new Exception($"Unexpected Log type ({log.GetType().Name}).");     // shouldn't happen 
                    }

                    // Closes only after every check passed and any replacement awaited without
                    // throwing.
                    Close();      // close the dialog window
                }
                catch (Exception e)
                {
                    // Any exception, including one from LogManager.Update, is shown and the dialog
                    // stays open.
                    App.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(e, "Failed to apply changes."), "Message");
                }
            }
            Apply.ClickWait(ApplyChanges, null);

            // toggles the append elapsed time
            void EnableDisableAppendElapsedTime()
            {
                // Writes the toggle's current state back to it; setting the same value raises no
                // further Checked or Unchecked event.
                if (AppendElapsedToggle.IsChecked == true)
                {
                    AppendElapsedToggle.IsChecked = true;

                }
                else
                {
                    AppendElapsedToggle.IsChecked = false;
                }
            }

            // toggles the timestamp custom format
            void EnableDisableCustomTimestampFormat()
            {
                // Switching the format off also clears the text, so Apply then saves an empty
                // custom format.
                if (TimestampCustomFormatToggle.IsChecked == true)
                {
                    TimestampCustomFormatTextbox.IsEnabled = true;
                    TimestampCustomFormatLabel.IsEnabled = true;
                    TimestampCustomFormatToggle.IsChecked = true;
                }
                else
                {
                    TimestampCustomFormatTextbox.Text = string.Empty;
                    TimestampCustomFormatTextbox.IsEnabled = false;
                    TimestampCustomFormatLabel.IsEnabled = false;
                    TimestampCustomFormatToggle.IsChecked = false;
                }
            }

            // can not click 'split every' label
            void EnableDisableCSVSplit()
            {
                // CSVSplitRateNone and CSVSplitRateSome are enabled opposite each other, and the
                // rate box is enabled only with split on.
                if (CSVSplitToggle.IsChecked == true)
                {
                    CSVSplitRateNone.IsEnabled = false;
                    CSVSplitRateSome.IsEnabled = true;
                    CSVSplitRate.IsEnabled = true;
                }
                else
                {
                    CSVSplitRateNone.IsEnabled = true;
                    CSVSplitRateSome.IsEnabled = false;
                    CSVSplitRate.IsEnabled = false;
                }
            }

            // ImmutableList.Remove drops the first item equal to entry and returns the list
            // unchanged when none matches.
            void DeleteLogEntry(LogEntry entry)
            {
                try
                {
                    Entries.ItemsSource = Entries.ItemsSource.Cast<LogEntry>().ToImmutableList().Remove(entry);
                }
                catch (Exception e)
                {
                    App.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(e, "Failed to delete Log entry."), "Message");
                    return;
                }
            }

            // Opens the entry editor for an existing entry, so selected is always Some here. Its
            // Result replaces that entry and its DeleteResult removes it, and both subscriptions
            // are disposed when the child window closes. The wait cursor is cleared both inside
            // the setup callback and in the finally block.
            void EditLogEntry(LogEntry entry)
            {
                var selected = Option.Some(entry);
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    // The predicate compares each child's LogEntry option with selected; (85d,
                    // 85d) and true are passed through to WPFUtil unchanged.
                    WPFUtil.ShowUniqueChildWindow<EditLogEntryDialogNew>(x =>
                    {
                        x.Result.Subscribe(result =>
                        {
                            var entries = Entries.ItemsSource.Cast<LogEntry>().ToImmutableList();
                            if (selected.HasValue(out var selected2))
                            {
                                // ImmutableList.Replace throws ArgumentException when selected2 is
                                // no longer in the displayed list.
                                Entries.ItemsSource = entries.Replace(selected2, result);
                            }
                            else
                            {
                                Entries.ItemsSource = entries.Add(result);
                            }
                            // Close is run through this window's Dispatcher after the list has
                            // been updated.
                            Dispatcher.Invoke(x.Close);
                        }).DisposeOnWindowClose(x);
                        x.DeleteResult.Subscribe(c =>
                        {
                            var entries = Entries.ItemsSource.Cast<LogEntry>().ToImmutableList();
                            if (selected.HasValue(out var selected2))
                            {
                                Entries.ItemsSource = entries.Remove(selected2);
                            }

                            Dispatcher.Invoke(x.Close);
                        }).DisposeOnWindowClose(x);

                        x.Connect(manager, selected);
                        Mouse.OverrideCursor = null;
                    }, x => x.LogEntry == selected, true, (85d, 85d));
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
                
            }

            // Clearing the selection first makes AddLogEntry see no selected value, so the
            // editor's result is appended instead of replacing an entry.
            void AddNamingLogEntry()
            {
                try
                {
                    Entries.SelectedItem = null;

                    AddLogEntry();
                }
                catch (Exception e)
                {
                    App.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(e, "Failed to add Log Entry."), "Message");
                }
            }

            // Opens the entry editor for the selected entry if any, else for a new one; with None
            // a Result is appended and DeleteResult changes nothing.
            void AddLogEntry()
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    // Read once when the editor opens, so a later change of selection does not
                    // change which entry the result replaces.
                    var selected = Entries.SelectedValue is LogEntry logEntry ? Option.Some(logEntry) : Option<LogEntry>.None;
                    WPFUtil.ShowUniqueChildWindow<EditLogEntryDialogNew>(x =>
                    {
                        x.Result.Subscribe(result =>
                        {
                            var entries = Entries.ItemsSource.Cast<LogEntry>().ToImmutableList();
                            if (selected.HasValue(out var selected2))
                            {
                                Entries.ItemsSource = entries.Replace(selected2, result);
                            }
                            else
                            {
                                Entries.ItemsSource = entries.Add(result);
                            }
                            Dispatcher.Invoke(x.Close);
                        }).DisposeOnWindowClose(x);
                        x.DeleteResult.Subscribe(c =>
                        {
                            var entries = Entries.ItemsSource.Cast<LogEntry>().ToImmutableList();
                            if (selected.HasValue(out var selected2))
                            {
                                Entries.ItemsSource = entries.Remove(selected2);
                            }

                            Dispatcher.Invoke(x.Close);
                        }).DisposeOnWindowClose(x);

                        x.Connect(manager, selected);
                        Mouse.OverrideCursor = null;
                    }, x => x.LogEntry == selected, true, (85d, 85d));
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        // to create a nice list of new series
        private static readonly Color[] DefaultDrawingColors = {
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
            Color.FromArgb(255, 66, 254, 0)
        };

        // replace "-", invalid file name characters and " " with "_", and "°" with "Deg"
        internal static string CleanName(string input)
        {
            // Each step splits on the characters and rejoins with "_", and "°" is replaced last.
            // Example: "Flow-Meter 1" becomes "Flow_Meter 1", then "Flow_Meter_1". A null input
            // throws NullReferenceException at the first Split.
            var noDashes = string.Join("_", input.Split('-'));
            var noInvalid = string.Join("_", noDashes.Split(Path.GetInvalidFileNameChars()));
            var noSpaces = string.Join("_", noInvalid.Split(' '));
            return noSpaces.Replace("°", "Deg");
        }
    }
}
