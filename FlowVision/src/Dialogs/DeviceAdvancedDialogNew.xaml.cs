/*
 * Shows and edits one device's advanced settings in a WPF window: connection, measurement units
 * and averaging, reference conditions, control and PID, auto-tare, totalizer, composer blends and
 * EEPROM storage. Connect stores the device and manager, fills the combo boxes, wires the Apply
 * and Cancel handlers and starts Refresh. Refresh reads each group of settings on a thread-pool
 * task and sends every UI change back through the Dispatcher, with each group wrapped in
 * TryLogError so one failing group does not stop the rest. Each Apply handler runs its write steps
 * in order, records any exception as a failure, starts a device refresh without waiting and shows
 * one message if a step failed. Until Connect has run, Refresh returns at once and the manager and
 * device properties throw.
 */
using Cyvira.Core.Commands;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;
using FlowVision.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace FlowVision.Views.Dialogs
{
    public partial class DeviceAdvancedDialogNew : Window
    {
        /// <summary>
        /// None until Connect stores the device. Refresh checks this option instead of throwing, so
        /// it can run before Connect without effect.
        /// </summary>
        public Option<Unique<Device>> Device => _Device.Value;
        /// <summary>
        /// Held in a Locked wrapper because Refresh reads it from inside Task.Run as well as from
        /// the UI thread.
        /// </summary>
        private readonly Locked<Option<Unique<Device>>> _Device = LockedUtil.Locked(Option<Unique<Device>>.None);
        /// <summary>
        /// Set only by Connect. The lower-case manager property unwraps it and throws "Not
        /// connected." while it is None.
        /// </summary>
        private readonly Locked<Option<AppManagerFV>> Manager = LockedUtil.Locked(Option<AppManagerFV>.None);

        public DeviceAdvancedDialogNew()
        {
            InitializeComponent();
        }


        #region private backing variables

        /// <summary>
        /// Set by the first Connect call and never cleared in this class, so the dialog can be
        /// connected only once.
        /// </summary>
        private bool Connected;
        private bool BaudChangedSinceConnected;
        private bool IDChangedSinceConnected;

        /// <summary>
        /// Built once in Connect. UpdateSetpointRamp picks its selection from this same list by
        /// unit ID, so the combo box holds these exact objects.
        /// </summary>
        private IEnumerable<Named<UnitOfMeasure>> setpointRampTimeUnits;

        #endregion

        /// <summary>
        /// The gases of the blend being composed. It is bound to ComposerAddBlendListView, so
        /// adding or removing a gas shows at once, and CheckComposerAddMixtureValid checks it. It
        /// is null until Connect runs.
        /// </summary>
        public ObservableCollection<ComposedGasViewModel> NewMixtureGases;

        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        private AppManagerFV manager => Manager.Value.RequireValue("Not connected.");
        private Unique<Device> unique => Device.RequireValue("Not connected.");
        private Device device => unique.Value;
        /// <summary>
        /// Null when the connection is not a ModbusConnection, because the 'as' cast gives null
        /// instead of throwing.
        /// </summary>
        private ModbusConnection mc => device.Connection as ModbusConnection;
        private DeviceAdvancedDialogNew dialog => this;


        /// <summary>
        /// Must be called once, on the UI thread, before the dialog is used. A second call throws.
        /// Every button handler is wired here and captures this device and manager, except the
        /// Click handlers set in the XAML (ConnectionCancel, ConnectionApply, BalancePercentButton,
        /// ComposerAddGasButton, CloseButton).
        /// </summary>
        public void Connect(AppManagerFV manager, Unique<Device> unique, string initialTab = null)
        {
            // Throws InvalidOperationException when called off the window's dispatcher thread.
            Dispatcher.VerifyAccess();
            if (Connected)
                throw new InvalidOperationException("UI already connected.");
            // The flag is set before any setup step. If a later step throws, a repeat call still
            // fails with "UI already connected."
            Connected = true;

            // A new collection is created and bound before any composer UI is used, so the list
            // view tracks this instance.
            NewMixtureGases = new ObservableCollection<ComposedGasViewModel>();
            // The blend list starts empty and is replaced when the composer table subscription
            // below delivers results.
            ComposerBlendsListView.ItemsSource = ImmutableList<ComposerGasViewModel>.Empty;
            ComposerAddBlendListView.ItemsSource = NewMixtureGases;

            // The device and manager are stored before anything reads them, such as
            // manager.Settings below and the Refresh call at the end.
            _Device.Value = unique;
            var device = unique.Value;
            Manager.Value = manager;

            // These sections start hidden, and other code shows them. Refresh shows NotConnected
            // on a null-value error. CheckComposerAddMixtureValid shows the blend panel and the
            // balance button. UpdateSetpointRamp shows the ramp panel on firmware 7.11.0 or later.
            NotConnected.Visibility = Visibility.Hidden;
            ComposerTab.Visibility = Visibility.Hidden;
            AddBlendTextPanel.Visibility = Visibility.Hidden;
            BalancePercentButton.Visibility = Visibility.Hidden;
            SetpointRampRatePanel.Visibility = Visibility.Hidden;

            // Time-interval units from milliseconds up (ID above 2) are offered for the ramp rate.
            // UpdateSetpointRamp matches the device's unit against this same list, so a unit
            // outside it leaves the selection empty.
            setpointRampTimeUnits = FeatureProperties.Units.TimeInterval.Table.Where(x => x.ID > 2).Select(x => x.Named(x.Name)).ToList();
            SetpointRampTimeUnit.SetItemsSource(setpointRampTimeUnits);

            // The mass-flow and mass combo boxes use the tables that include true-mass entries.
            // MeasurementsApply casts each SelectedItem back to UnitOfMeasure.
            PressureUnits.ItemsSource = FeatureProperties.Units.Pressure.Table;
            TemperatureUnits.ItemsSource = FeatureProperties.Units.Temperature.Table;
            VolFlowUnits.ItemsSource = FeatureProperties.Units.VolumetricFlow.Table;
            MassFlowUnits.ItemsSource = FeatureProperties.Units.MassFlow.TableWithTrueMassFlow;
            VolUnits.ItemsSource = FeatureProperties.Units.Volume.Table;
            MassUnits.ItemsSource = FeatureProperties.Units.Mass.TableWithTrueMass;

            // Each unit is displayed by its Name property, while the selected item stays the
            // UnitOfMeasure object itself.
            PressureUnits.DisplayMemberPath = "Name";
            TemperatureUnits.DisplayMemberPath = "Name";
            VolFlowUnits.DisplayMemberPath = "Name";
            MassFlowUnits.DisplayMemberPath = "Name";
            VolUnits.DisplayMemberPath = "Name";
            MassUnits.DisplayMemberPath = "Name";

            // Order matters: TotalizerApply maps SelectedIndex 0 and 1 to these two positions.
            TotalizerType.ItemsSource = new[] { Cyvira.Core.Data.TotalizerType.Volume, Cyvira.Core.Data.TotalizerType.Mass };
            // Each entry pairs a PIDType with its display label. ControlApply unwraps the choice
            // through Named<PIDType>.Value.
            PIDTypes.SetItemsSource(new Named<PIDType>[] { ObjectUtil.Named(PIDType.PDF, "PD/PDF"), ObjectUtil.Named(PIDType.PDDI, "PDDI") });

            // The heading always shows a name. The edit box is filled only for a custom name and
            // is otherwise left empty.
            DeviceName.Text = device.NameOrDefault;
            if (device.HasCustomName)
            {
                DeviceNameTextbox.Text = device.NameOrDefault;
            }

            DeviceName.SetResourceReference(TextBlock.ForegroundProperty, "CyviraText");

            // The Standard baud list is the default. It is replaced below when the connection
            // allows only compatible bauds.
            COMPort.ItemsSource = ModbusConnection.Ports;
            BaudRate.ItemsSource = BaudRates.Standard;

            // The pattern variable mc shadows the mc property inside this block.
            if (device.Connection is ModbusConnection mc)
            {
                COMPort.SelectedItem = mc.COMPort;
                // Only an explicit true narrows the list. The current baud is then selected only
                // if it appears in the Compatible list; otherwise nothing is selected. The else
                // branch selects the matching entry from BaudRates.Basis, or null if none matches.
                if (mc.CompatibleBaudsOnly.HasValue(out var onlyCompat) && onlyCompat)
                {
                    BaudRate.ItemsSource = BaudRates.Compatible;
                    if (BaudRates.Compatible.Any(x => x == mc.BaudRate))
                        BaudRate.SelectedItem = BaudRates.Compatible.FirstOrDefault(x => x == mc.BaudRate);
                }
                else
                {
                    BaudRate.SelectedItem = BaudRates.Basis.FirstOrDefault(x => x == mc.BaudRate);
                }

            }
            else if (device.Connection is BLEConnection)
            {
                // Index 1 of ConnectionType is used for BLE here. The COM port and baud controls
                // do not apply, so they are hidden.
                ConnectionType.SelectedIndex = 1;
                COMPort.Visibility = Visibility.Hidden;
                BaudRate.Visibility = Visibility.Hidden;
            }

            // For gas devices, the composer blend list is kept live from the device's table
            // results. The subscription is disposed when the window closes. The Composer tab is
            // shown by UpdateComposerBlends on firmware that supports mixtures.
            if (device.Gas is Cyvira.Core.Commands.Gas gas)
                WPFUtil.DisposeOnWindowClose(gas.COMPOSER.ReadTable.Results
                    .Select(ToComposerGasViewModels)
                    .ObserveOnWPF()
                    .Subscribe(ShowComposerBlends), this);

            // Character codes 65 through 90 give the letters "A" to "Z" as the base set of device
            // IDs.
            var labels = Enumerable.Range(65, 26).Select(x => ((char)x).ToString());
            // These symbols are appended after the letters only when the manager's
            // extended-characters setting is on.
            var extendedLabels = new[] { "<", ">", "^", "[", "]", "\\", "_", "`", "!", "#", "$", "%" };
            DeviceID.ItemsSource = manager.Settings.IsExtendedCharactersEnabled ? labels.Concat(extendedLabels) : labels;
            // If the device's ID is not in the offered list, for example a symbol while extended
            // characters are off, the combo box shows no selection.
            DeviceID.SelectedItem = device.DeviceID;

            // The cast truncates, so a polling rate of 250.7 ms is shown as "250".
            PollingRate.Text = ((int)device.PollingRate.TotalMilliseconds).ToString();
            RefreshButton.ClickWait(Refresh);



            // Waits one second, adds the composed blend, then reloads every setting so the new
            // blend appears in the list.
            ComposerAddBlendButton.ClickWait(async () =>
            {
                await Task.Delay(1000);

                await AddComposerBlend();

                await Refresh();
            });

            // These flags are set on any selection change after this point, including the ones
            // made programmatically (e.g. when Refresh narrows the baud list).
            DeviceID.SelectionChanged += IDSelectionChanged;
            // These handlers are attached after the initial DeviceID and BaudRate selections
            // above, so those selections do not trigger them.
            BaudRate.SelectionChanged += BaudSelectionChanged;

            // Delete removes the device itself (as in the BASIS dialog); blends are removed from
            // their own rows. Connection settings are applied by ApplyChanges_Click (XAML).
            DeleteButton.ClickWait(DeleteDeviceAsync);

            // Each Cancel button discards edits by reloading the current values from the device.
            MeasurementsCancel.ClickWait(Refresh);

            MeasurementsApply.ClickWait(async () =>
            {
                // Shared by all steps. Any step that throws clears it, and the loop still runs the
                // remaining steps.
                var success = true;
                var steps = new Func<Task>[]
                {
                    async () => {
                        // An index of -1 means no unit is chosen, and that category is skipped
                        // without error.
                        if (PressureUnits.SelectedIndex != -1)
                        {
                            await device.Measurement.WriteReadDefaultUnit(Category.Pressure, (UnitOfMeasure)PressureUnits.SelectedItem);
                        }
                    },
                    async () => {
                        if (TemperatureUnits.SelectedIndex != -1)
                        {
                            await device.Measurement.WriteReadDefaultUnit(Category.Temperature, (UnitOfMeasure)TemperatureUnits.SelectedItem);
                        }
                    },
                    async () => {
                        if (VolFlowUnits.SelectedIndex != -1)
                        {
                            await device.Measurement.WriteReadDefaultUnit(Category.VolumetricFlow, (UnitOfMeasure)VolFlowUnits.SelectedItem);
                        }
                    },
                    async () => {
                        if(MassFlowUnits.SelectedIndex != -1)
                        {
                            await device.Measurement.WriteReadDefaultUnit(Category.MassFlow, (UnitOfMeasure)MassFlowUnits.SelectedItem);
                        }
                    },
                    async () => {
                        if(VolUnits.SelectedIndex != -1)
                        {
                            await device.Measurement.WriteReadDefaultUnit(Category.Volume, (UnitOfMeasure)VolUnits.SelectedItem);
                        }

                    },
                    async () => {
                        if(MassUnits.SelectedIndex !=-1)
                        {
                            await device.Measurement.WriteReadDefaultUnit(Category.Mass, (UnitOfMeasure)MassUnits.SelectedItem);
                        }

                    },
                    async () => {
                        // Text that is not blank but does not parse becomes 0. For example, "abc"
                        // writes 0 ms flow averaging.
                        var flowResult = FlowAverage.Text;
                        if (!string.IsNullOrWhiteSpace(flowResult))
                            await device.Flow.WriteReadAveragingMS(flowResult.ParseInt().Or(() => 0));
                    },
                    async () => {
                        var pressResult = PressureAverage.Text;
                        if (!string.IsNullOrWhiteSpace(pressResult))
                            await device.Pressure.WriteReadAveragingMS(pressResult.ParseInt().Or(() => 0));
                    },
                    async () => {
                        if (!string.IsNullOrWhiteSpace(STPTemp.Text)) {
                            // Reference-condition fields accept integers only (pressure in atm).
                            // Unparseable text becomes 0; the other half of the pair is kept.
                            var stpTemp = STPTemp.Text.ParseInt().Or(() => 0);
                            var stp = await device.STP.ReadSTP.ResultOrRun();
                            await device.STP.WriteReadSTP(new Cyvira.Core.Data.STP(stpTemp, stp.PressPSIA));
                        }
                    },
                    async () => {
                        if (!string.IsNullOrWhiteSpace(STPPress.Text)) {
                            var stpPress = STPPress.Text.ParseInt().Or(() => 0);
                            var stp = await device.STP.ReadSTP.ResultOrRun();
                            // The entered pressure goes through ConvertPressure before it is
                            // stored as PressPSIA. The temperature comes from the device's current
                            // STP value.
                            await device.STP.WriteReadSTP(new Cyvira.Core.Data.STP(stp.TempC, ConvertPressure(stpPress)));
                        }
                    },
                    async () => {
                        if (!string.IsNullOrWhiteSpace(NTPTemp.Text)) {
                            var ntpTemp = NTPTemp.Text.ParseInt().Or(() => 0);
                            var ntp = await device.STP.ReadNTP.ResultOrRun();
                            await device.STP.WriteReadNTP(new Cyvira.Core.Data.STP(ntpTemp, ntp.PressPSIA));
                        }
                    },
                    async () => {
                        if (!string.IsNullOrWhiteSpace(NTPPress.Text)) {
                            var ntpPress = NTPPress.Text.ParseInt().Or(() => 0);
                            var ntp = await device.STP.ReadNTP.ResultOrRun();
                            await device.STP.WriteReadNTP(new Cyvira.Core.Data.STP(ntp.TempC, ConvertPressure(ntpPress)));
                        }
                    }
                };

                // The steps run one at a time in array order, so the unit writes finish before the
                // averaging and reference-condition writes.
                foreach (var step in steps)
                {
                    try
                    {
                        await step();
                    }
                    catch (Exception)
                    {
                        // The exception itself is discarded. Only the flag records that a step
                        // failed.
                        success = false;
                    }
                }

                // Not awaited; a failed device refresh is only logged.
                _ = TryLogError(device.Refresh);

                // One message covers any number of failed steps.
                if (!success)
                {
                    manager.MessageManager.ShowOK("There was a problem reading some fields from the device. Check the connection to the device.");
                }
            });

            ControlCancel.ClickWait(Refresh);

            ControlApply.ClickWait(async () =>
            {
                var success = true;
                var steps = new Func<Task>[]
                {

                async () => {
                    // With no selection, SelectedValue is null and unboxing it to the enum throws.
                    // The loop counts that as a failure.
                    var selection = (Cyvira.Core.Data.SetpointSource)SetpointSource.SelectedValue;
                    await device.Control.WriteSetpointSource(selection);
                    },
                async () => {
                    // Control type is only written when the device reports a serial (digital)
                    // setpoint source. For any other source this step is skipped.
                    if(await device.Control.ReadSetpointSource.Run() != Cyvira.Core.Data.SetpointSource.Digital) return;

                    // This uses the UI's control type, but the gate above reads the setpoint
                    // source back from the device after the first step has written it.
                    var selection = (ControlType)ControlType.SelectedValue;
                    await WriteControlType(selection);
                },
                async () => {
                    // A blank offset skips this step and does not count as a failure.
                    var noValveOffset = string.IsNullOrWhiteSpace(ValveOffset.Text);
                    if(noValveOffset) return;

                    // Here the setpoint source comes from the UI selection, not from the device as
                    // in the step above.
                    var selection = (Cyvira.Core.Data.SetpointSource)SetpointSource.SelectedValue;
                    // The valve offset is not sent for Analog or front-panel sources.
                    if (!(selection == Cyvira.Core.Data.SetpointSource.Analog || selection == Cyvira.Core.Data.SetpointSource.FrontPanel))
                        await device.Control.WriteReadValveDriveOffsetPercent(ValveOffset.Text.ParseInt().RequireValue("Valve offset"));
                },
                async () => {
                    // The ramp rate is sent in the device's control unit, per the selected time
                    // unit. Both the text and the time unit must be present.
                    if (!string.IsNullOrWhiteSpace(SetpointRampRateTB.Text) && SetpointRampTimeUnit.SelectedItem != null)
                    {
                        // The reading pairs the volumetric-flow statistic with the chosen time
                        // unit and carries the parsed integer rate.
                        await device.Control.WriteSetpointMaxRampRate(new Reading(
                            new MeasurementInfo(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.VolFlow), ((Named<UnitOfMeasure>)SetpointRampTimeUnit.SelectedItem).Value),
                            SetpointRampRateTB.Text.ParseInt().RequireValue("Setpoint ramp rate")));
                    }
                },
                async () => {
                    var selection = ((Named<PIDType>)PIDTypes.SelectedItem).Value;
                    // The gains parse as integers only, and RequireValue throws on empty or
                    // non-numeric text. The surrounding try/catch turns that into a failure.
                    if(selection == PIDType.PDF)
                    {
                        await device.PID.WriteRead(new PDF(
                            PValue.Text.ParseInt().RequireValue("P"),
                            DValue.Text.ParseInt().RequireValue("D")
                        ));
                    }
                    else if(selection == PIDType.PDDI)
                    {
                        await device.PID.WriteRead(new PDDI(
                            PValue.Text.ParseInt().RequireValue("P"),
                            DValue.Text.ParseInt().RequireValue("D"),
                            IValue.Text.ParseInt().RequireValue("I")
                        ));
                    }
                },
                async () => {
                    // Auto-tare enable is always written. The delay (seconds) is sent only when
                    // auto-tare is enabled and the text parses; otherwise success is cleared.
                    await device.Tare.WriteReadAutoTare(AutoTareEnabled.IsChecked == true);
                    if (AutoTareEnabled.IsChecked == true && !string.IsNullOrWhiteSpace(AutoTareDelay.Text))
                    {
                        // The delay is parsed as a double, so fractional seconds such as "2.5" are
                        // accepted, unlike the integer-only gain fields.
                        if (AutoTareDelay.Text.ParseDouble().HasValue(out var autoTareDelay))
                            await device.Tare.WriteReadAutoTareSeconds(autoTareDelay);
                        else
                            success = false;
                    }
                }};

                foreach (var step in steps)
                {
                    try
                    {
                        await step();
                    }
                    catch
                    {
                        success = false;
                    }
                }

                // Not awaited; a failed device refresh is only logged.
                _ = TryLogError(device.Refresh);

                if (!success)
                {
                    manager.MessageManager.ShowOK("There was a problem reading some fields from the device. Check the connection to the device.");
                }
            });

            TotalizerCancel.ClickWait(Refresh);

            TotalizerApply.ClickWait(async () =>
            {
                var success = true;
                // Only the type write is guarded. Any other index, including -1, falls through
                // both branches and still triggers the refresh below.
                try
                {
                    // Index 0 maps to totalizer type 1 (volume) and index 1 maps to type 2
                    // (mass). With no selection, nothing is written.
                    var selection = TotalizerType.SelectedIndex;

                    if (selection == 0)
                        await device.Totalizer.WriteReadType(Cyvira.Core.Data.TotalizerType.Volume);

                    else if (selection == 1)
                        await device.Totalizer.WriteReadType(Cyvira.Core.Data.TotalizerType.Mass);
                }
                catch
                {
                    success = false;
                }

                // Not awaited; a failed device refresh is only logged.
                _ = TryLogError(device.Refresh);

                if (!success)
                {
                    manager.MessageManager.ShowOK("There was a problem reading some fields from the device. Check the connection to the device.");
                }
            });

            EEPROMCancel.ClickWait(Refresh);

            // Each toggle sets whether the device keeps its setpoint / gas after a power cycle.
            EEPROMApply.Click += btn_Store_Click;

            // Refresh is started but not awaited, so Connect returns while loading continues.
            // Refresh handles its own errors.
            Refresh();

            // Initial navigation for UI Tests
            if (!String.IsNullOrWhiteSpace(initialTab))
            {
                // Navigation happens right after Refresh starts and does not wait for the load to
                // finish.
                NavigateTab(initialTab);
            }
        }

        private void NavigateTab(string tabName)
        {
            // Only ListViewItem entries are searched. The match on Name ignores case, and an
            // unknown name leaves the current tab unchanged.
            var navigationTabs = NavMenu.Items.OfType<ListViewItem>().ToList();
            int tabCount = navigationTabs.Count();

            // Scan through the list to find the correct tabName to navigate to (Expected as the ListViewItem Name)
            for (int i = 0; i < tabCount; i++)
            {
                if (String.Equals(tabName, navigationTabs[i].Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    NavMenu.SelectedIndex = i;
                    break;
                }
            }
        }

        public async Task Refresh()
        {
            // The whole load runs on the thread pool, so every control update below goes through
            // Dispatcher.InvokeAsync.
            await Task.Run(async () =>
            {
                // Returns silently when Connect has not yet supplied both a device and a manager.
                if (!(Device.HasValue(out var unique) && Manager.Value.HasValue(out var manager)))
                {
                    return;
                }

                var device = unique.Value;
                List<Exception> errors = new List<Exception>();
                try
                {
                    // Shows the wait cursor and disables the settings while loading. The finally
                    // block restores both, even after an error.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        NotConnected.Visibility = Visibility.Hidden;
                        Mouse.OverrideCursor = Cursors.Wait;
                        SettingsPresenter.IsEnabled = false;
                    });

                    // This read is outside TryLogError. If it fails, control jumps to the catch
                    // block and no later section runs.
                    var mani = await device.ManufactureInfo.Read.ResultOrRun();
                    var version = mani.Version;

                    // A version string containing "-E" or "-P" switches the baud list to
                    // Compatible and sets CompatibleBaudsOnly on the Modbus connection. Connect
                    // checks that flag the next time a dialog opens for this connection.
                    if (version.Original.Contains("-E") || version.Original.Contains("-P"))
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            BaudRate.ItemsSource = BaudRates.Compatible;
                        });
                        if (device.Connection is ModbusConnection modbus)
                            modbus.CompatibleBaudsOnly = true;
                    }

                    // Each section's failure is only logged. The user message is built from
                    // exceptions that escape outside these wrappers.
                    await TryLogError(async () => await UpdateUnits(device));
                    await TryLogError(async () => await UpdateAveraging(device));
                    await TryLogError(async () =>
                    {
                        // The STP and NTP panels show only where the device has them.
                        var stpAvailable = await device.STP.STPAvailable.ResultOrRun();
                        var ntpAvailable = await device.STP.NTPAvailable.ResultOrRun();
                        await Dispatcher.InvokeAsync(() =>
                        {
                            STPPanel.Visibility = stpAvailable ? Visibility.Visible : Visibility.Collapsed;
                            NTPPanel.Visibility = ntpAvailable ? Visibility.Visible : Visibility.Collapsed;
                        });
                        if (stpAvailable)
                            await UpdateSTP(device);
                        if (ntpAvailable)
                            await UpdateNTP(device);
                    });

                    await TryLogError(async () =>
                    {
                        // Available types are loaded before the selection so the current type is
                        // one the list can show.
                        await UpdateAvailableControlTypes(device);
                        // The setpoint source is loaded before the control type.
                        await UpdateSetpointSource(device);
                        await UpdateControlType(device);
                    });

                    await TryLogError(async () =>
                    {
                        await UpdateValveOffset(device);
                    });

                    await TryLogError(async () =>
                    {
                        await UpdateSetpointRamp(device);
                    });
                    
                    await TryLogError(async () =>
                    {
                        // Any constants that are not PDF are treated as PDDI. If they are neither,
                        // the cast throws and this section is logged and skipped.
                        var constants = await device.PID.Read.ResultOrRun();
                        var setting = constants as PDF;
                        if (setting == null)
                        {
                            await Dispatcher.InvokeAsync(() =>
                            {
                                PIDTypes.SelectedValue = PIDType.PDDI;

                                PValue.Text = ((PDDI)constants).P.ToString();
                                DValue.Text = ((PDDI)constants).D.ToString();
                                IValue.Text = ((PDDI)constants).I.ToString();
                            });
                        }
                        else
                        {
                            await Dispatcher.InvokeAsync(() =>
                            {
                                PIDTypes.SelectedValue = PIDType.PDF;

                                PValue.Text = setting.P.ToString();
                                DValue.Text = setting.D.ToString();
                            });
                        }

                    });

                    await TryLogError(async () => await UpdateAutoTare(device));

                    await TryLogError(async () => await UpdateTotalizer(device));

                    await TryLogError(async () =>
                    {
                        await UpdateComposerBlends(device);
                    });

                    await TryLogError(async () =>
                    {
                        // The EEPROM panel is shown and filled only on firmware 7.6.0 or later;
                        // otherwise it is collapsed.
                        if (version.AtLeast(7, 6, 0))
                        {
                            await UpdateEEPROM(device);
                            await Dispatcher.InvokeAsync(() => EEPROMPanel.Visibility = Visibility.Visible);
                        }
                        else
                        {
                            await Dispatcher.InvokeAsync(() => EEPROMPanel.Visibility = Visibility.Collapsed);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // An exception whose message contains "Value cannot be null" is shown as a
                    // "Device is not connected" timeout and reveals the NotConnected notice. Any
                    // other exception is reported as it is.
                    if (!ex.Message.Contains("Value cannot be null"))
                    {
                        errors.Add(ex);
                    }
                    else
                    {
                        errors.Add(new TimeoutException("Device is not connected"));
                        await Dispatcher.InvokeAsync(() => NotConnected.Visibility = Visibility.Visible);
                    }
                }
                finally
                {
                    // Runs on success and on failure, so the wait cursor never stays after a load.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        Mouse.OverrideCursor = null;
                        SettingsPresenter.IsEnabled = true;
                    });

                    if (errors.Any())
                    {
                        // All collected errors are merged into one dialog under a single heading,
                        // followed by the connection hint.
                        manager.MessageManager.ShowOK(new AggregateException(errors).CombinedMessage("One or more device settings failed to load.") + Environment.NewLine + "Check the connection to the device.");
                    }
                }
            });
        }

        /// <summary>
        /// Runs one section of Refresh; a failure is logged and the next section still runs.
        /// </summary>
        private static async Task TryLogError(Func<Task> body)
        {
            try
            {
                await body();
            }
            catch (Exception ex)
            {
                // Logged at Warn level with the exception attached. The caller continues as if the
                // section succeeded.
                Log.Warn(ex, "Failed to load a device setting.");
            }
        }

        /// <summary>
        /// Checks the rules in order and keeps only the first failure: at least two gases, at most
        /// five, and percentages summing to exactly 100. For example, three gases at 50, 30 and 20
        /// pass, while two gases at 50 and 49.5 fail the sum rule.
        /// </summary>
        private void CheckComposerAddMixtureValid()
        {
            string error = "";

            // An empty mixture sets the "two gases" error, but the visibility rule below keeps
            // that text hidden until at least one gas is added.
            if (NewMixtureGases.Count < 2)
                error = "Mixture must contain at least two gases";

            else if (NewMixtureGases.Count > 5)

                error = "Maximum of 5 gases per mixture";
            else if (NewMixtureGases.Select(z => z.Gas).OfType<ComposedGas>().Sum(z => z.Percent) != 100d)
                error = "Sum of gases in mix must be exactly 100%";

            NewMixInvalidText.Text = error;
            // The balance button appears as soon as the mixture holds one gas.
            BalancePercentButton.Visibility = NewMixtureGases.Count >= 1 ? Visibility.Visible : Visibility.Hidden;
            AddBlendTextPanel.Visibility = String.IsNullOrEmpty(error) ? Visibility.Visible : Visibility.Hidden;
            NewMixInvalidText.Visibility = !String.IsNullOrEmpty(error) && NewMixtureGases.Count >= 1 ? Visibility.Visible : Visibility.Hidden;
            // Adding is allowed only when a gas is selected and no gas with the same ID is already
            // in the mixture.
            ComposerAddGasButton.IsEnabled = ComposerAddBlendGasSelect.SelectedItem != null && NewMixtureGases.All(z => z.Gas.ID != ((Named<Cyvira.Core.Data.Gas>)ComposerAddBlendGasSelect.SelectedItem).Value.ID);
        }

        /// <summary>
        /// Reads the firmware version first. Below 7.11.0 it does nothing, so the ramp panel keeps
        /// the hidden state set in Connect.
        /// </summary>
        private async Task UpdateSetpointRamp(Device device)
        {
            var version = (await device.ManufactureInfo.Read.ResultOrRun()).Version;
            if(version.AtLeast(7,11,0)) {
                // The result is a tuple of the ramp-rate reading and the time unit it is expressed
                // in.
                var (rampRate, units) = await device.Control.ReadSetpointMaxRampRate.Run();
                await Dispatcher.InvokeAsync(() =>
                {
                    SetpointRampRatePanel.Visibility = Visibility.Visible;
                    // A reading with no value is shown as "0", and a reading with no unit leaves
                    // the flow-unit label blank.
                    if (rampRate.Value.HasValue(out var value))
                        SetpointRampRateTB.Text = value.ToStringFull(0);
                    else SetpointRampRateTB.Text = "0";
                    if (rampRate.Info.Unit.HasValue(out var u))
                        SetpointRampFlowUnit.Text = u.Name;
                    else SetpointRampFlowUnit.Text = "";
                    // If the device's time unit ID is not in the list, FirstOrDefault gives null
                    // and nothing is selected. ControlApply then skips the ramp write because its
                    // time unit is null.
                    SetpointRampTimeUnit.SelectedItem = setpointRampTimeUnits.FirstOrDefault(x => x.Value.ID == units.ID);
                });
            }
        }

    }
}
