/*
 * Presents a settings dialog for one BASIS device. It reads the device's current configuration
 * into tabbed panels and writes edited values back. Connect must run first, on the UI thread and
 * only once: it stores the device and app manager, fills the drop-down lists, wires every button
 * handler and then starts Refresh without awaiting it. Refresh runs on a worker thread and calls
 * the Update methods in turn; each reads from the device with three attempts, writes to controls
 * through the Dispatcher, and reveals panels only when the firmware version supports them. Apply
 * handlers check input, show a message and stop at the first bad value; the tab apply handlers
 * then reread what they wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.Core.Commands;
using Cyvira.WPF.Util;
using FlowVision.Model;
using System.Windows.Input;

namespace FlowVision.Views.Dialogs {
    /// <summary>
    /// Interaction logic for BASISDeviceAdvancedDialogNew.xaml
    /// </summary>
    public partial class BASISDeviceAdvancedDialogNew: Window {

        /// <summary>
        /// Set by Connect; a second call throws instead of wiring every handler a second time.
        /// </summary>
        private bool Connected = false;
        /// <summary>
        /// Set by the BaudRate selection handler and cleared once ConnectionApply has pushed the
        /// new rate to the connection; baud rate writes happen only while it is set.
        /// </summary>
        private bool BaudChangedSinceConnected = false;
        /// <summary>
        /// Set when either ID text box changes after the handlers are attached, and cleared after
        /// ChangeASCIIID and ChangeModbusID both succeed; the device ID writes are skipped while it
        /// is false.
        /// </summary>
        private bool IDChangedSinceConnected = false;

        /// <summary>
        /// UpdateTotalizerConfig picks from this array by the limit mode's integer value, so the
        /// entries must stay in the enum's numeric order.
        /// </summary>
        private Named<BasisTotalizerLimitMode>[] limitModes;
        /// <summary>
        /// Deferred LINQ query over the time-interval unit table that keeps units whose ID is above
        /// 2; it is evaluated again each time it is enumerated, including the lookup in
        /// UpdateSetpointRamp.
        /// </summary>
        private IEnumerable<Named<UnitOfMeasure>> setpointRampTimeUnits;

        /// <summary>
        /// Refresh reads this and does nothing while it is still None.
        /// </summary>
        public Option<Unique<BASISDevice>> Device => _Device.Value;
        /// <summary>
        /// Both fields start as None until Connect sets them, and both are read inside Refresh's
        /// Task.Run, off the UI thread.
        /// </summary>
        private readonly Locked<Option<Unique<BASISDevice>>> _Device = LockedUtil.Locked(Option<Unique<BASISDevice>>.None);
        private readonly Locked<Option<AppManagerFV>> Manager = LockedUtil.Locked(Option<AppManagerFV>.None);

        /// <summary>
        /// The UI depends on an AppManager and a Device to load.
        /// </summary>
        public BASISDeviceAdvancedDialogNew() {
            // The controls stay empty until Connect supplies the device and the manager.
            InitializeComponent();
        }

        /// <summary>
        /// The UI depends on an AppManager and a Device to load.
        /// </summary>
        public void Connect(AppManagerFV manager, Unique<BASISDevice> unique, string initialTab = null) {
            // Throws when called off the UI thread, because this method touches controls directly.
            Dispatcher.VerifyAccess();
            if (Connected)
                throw new InvalidOperationException("UI already connected.");

            // Set before anything else, so an exception later in Connect still blocks a second
            // call.
            Connected = true;

            _Device.Value = unique;
            var device = unique.Value;
            Manager.Value = manager;

            limitModes = new[] {
                ObjectUtil.Named(BasisTotalizerLimitMode.KeepAtMaxNoOVR, "Keep at maximum - No OVR"),
                ObjectUtil.Named(BasisTotalizerLimitMode.ResetToZeroNoOVR, "Reset to zero - No OVR"),
                ObjectUtil.Named(BasisTotalizerLimitMode.KeepAtMaxWithOVR, "Keep at maximum - Indicate OVR"),
                ObjectUtil.Named(BasisTotalizerLimitMode.ResetToZeroWithOVR, "Reset to zero - Indicate OVR"),
            };
            Cyvira.WPF.Util.WPFUtil.SetItemsSource(TotalizerLimitMode, limitModes);

            // These panels stay hidden until an Update method finds firmware that supports them:
            // 2.8.0 for the totalizer and ramp rate, 2.7.0 for the text-box averaging.
            Totalizer.Visibility = Visibility.Collapsed;
            SetpointRampRatePanel.Visibility = Visibility.Collapsed;
            Basis2AveragingPanel.Visibility = Visibility.Collapsed;

            setpointRampTimeUnits = FeatureProperties.Units.TimeInterval.Table.Where(z => z.ID > 2).Select(z => ObjectUtil.Named(z, z.DisplayName));
            WPFUtil.SetItemsSource(SetpointRampTimeUnit, setpointRampTimeUnits);

            // Both unit lists show each unit's DisplayName property.
            VolFlowUnits.ItemsSource = FeatureProperties.Units.OPMVolumetricFlow.Table;
            MassFlowUnits.ItemsSource = FeatureProperties.Units.OPMTrueMassFlow.Table;
            VolFlowUnits.DisplayMemberPath = "DisplayName";
            MassFlowUnits.DisplayMemberPath = "DisplayName";


            // Without a custom name the name fields are not filled here; Refresh later sets
            // DeviceName to NameOrDefault, and ConnectionApply falls back to it when the text box
            // is blank.
            if (device.HasCustomName) {
                DeviceName.Text = device.NameOrDefault;
                DeviceNameTextbox.Text = device.NameOrDefault;
            }

            ModbusID.Text = device.ModbusID.ToString();
            ASCIIID.Text = device.DeviceID;
            // Shown in whole milliseconds; an interval of 1.5 s shows as 1500, and the int cast
            // drops any fraction of a millisecond.
            PollingRate.Text = ((int)device.PollingRate.TotalMilliseconds).ToString();

            var converter = new IntToFlowAverageMSConverter();
            // Each slider move runs the value through IntToFlowAverageMSConverter and shows the
            // result's ToString in FlowAverageMS.
            FlowAverageSlider.ValueChanged += (sender, e) => FlowAverageMS.Text = converter.Convert(FlowAverageSlider.Value, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture).ToString();

            DeviceName.SetResourceReference(TextBlock.ForegroundProperty, "CyviraText");

            // The full Basis baud list is the default; it is swapped for the compatible list below
            // when the connection asks for that.
            COMPort.ItemsSource = ModbusConnection.Ports;
            BaudRate.ItemsSource = BaudRates.Basis;
            {
                // Only a ModbusConnection preselects the port and baud rate; otherwise both stay
                // unselected, and ConnectionApply refuses to continue until the user picks them.
                if (device.Connection is ModbusConnection mc) {
                    COMPort.SelectedItem = mc.COMPort;
                    // When CompatibleBaudsOnly holds true, the list shrinks to the compatible
                    // rates, and the current rate is selected only if it is one of them.
                    if (mc.CompatibleBaudsOnly.HasValue(out bool compatibleBaudsOnly) && compatibleBaudsOnly) {
                        BaudRate.ItemsSource = BaudRates.Compatible;
                        if (BaudRates.Compatible.Any(x => x == mc.BaudRate))
                            BaudRate.SelectedItem = BaudRates.Compatible.FirstOrDefault(x => x == mc.BaudRate);
                    } else {
                        BaudRate.SelectedItem = BaudRates.Basis.FirstOrDefault(x => x == mc.BaudRate);
                    }
                }

                // Update devices' baud rates *only* if it's attempted. registers any user's intention of changing settings.
                BaudRate.SelectionChanged += (sender, e) => BaudChangedSinceConnected = true;
                // These handlers are attached after the initial texts and selections above are
                // set, so populating the controls does not set the change flags.
                ModbusID.TextChanged += (sender, e) => IDChangedSinceConnected = true;
                ASCIIID.TextChanged += (sender, e) => IDChangedSinceConnected = true;

                // Asks for confirmation first, and a No leaves everything untouched. On success
                // the dialog closes and focus returns to the main window; a failure in Remove is
                // shown and the dialog stays open.
                WPFUtil.ClickWait(DeleteButton,
                async () => {
                    try {
                        if (!manager.MessageManager.ShowYesNo("Deleting a Device will remove any windows displaying it and cause any existing Logs, Scripts, or Events that use this Device to produce errors. Continue?", "Confirm").Yes)
                            return;

                        await manager.DeviceManager.Remove(unique.ID);

                        Close();
                        App.Current.MainWindow.Focus();
                    } catch (Exception ex) {
                        manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to delete Device."), "Message");
                    }
                });

                WPFUtil.ClickWait(ConnectionApply,
                async () => {
                    // if another device is using the same connection, switch to use that one.
                    try {
                        // A blank or whitespace-only name keeps the device's current
                        // NameOrDefault.
                        var deviceName = DeviceNameTextbox.Text;
                        var name = string.IsNullOrWhiteSpace(deviceName) ? device.NameOrDefault : deviceName;
                        var modbusIDText = ModbusID.Text;      // BASIS modbus ID
                        if (modbusIDText == null) {
                            manager.MessageManager.ShowOK("Must select Modbus ID.", "Message");
                            return;
                        }

                        // Fields are checked top to bottom and the handler stops at the first bad
                        // one; nothing is written to the device until every field has passed.
                        if (!int.TryParse(modbusIDText, out int modbusID)) {
                            manager.MessageManager.ShowOK("Modbus ID must be a valid integer.", "Message");
                            return;
                        }

                        // 1–247 is the Modbus range for individual device addresses, so 0 and 248
                        // are both rejected.
                        if (modbusID < 1 || modbusID > 247) {
                            manager.MessageManager.ShowOK("Modbus ID must be between 1-247.", "Message");
                            return;
                        }

                        var asciiID = ASCIIID.Text;
                        if (asciiID == null) {
                            manager.MessageManager.ShowOK("Must select ASCII ID.", "Message");
                            return;
                        }

                        // An empty box or a value such as "AB" fails here.
                        if (asciiID.Length != 1) {
                            manager.MessageManager.ShowOK("ASCII ID must contain one character.", "Message");
                            return;
                        }

                        // char.IsLetter also accepts lower case and non-Latin letters. Lower case
                        // is upper-cased before it is sent and before it is stored as DeviceID.
                        if (!char.IsLetter(asciiID[0])) {
                            manager.MessageManager.ShowOK("ASCII ID must be a character between A-Z.", "Message");
                            return;
                        }

                        // Whole milliseconds of at least 1 are required, so "0" and "abc" are both
                        // rejected.
                        if (!StringUtil.ParseInt(PollingRate.Text).HasValue(out int pollingrate) || pollingrate < 1) {
                            manager.MessageManager.ShowOK("Polling rate must be a valid positive integer.", "Message");
                            return;
                        }

                        // The port must be a string item and the baud rate a boxed int, matching
                        // the item sources set in Connect.
                        if (!(COMPort.SelectedItem is string comPort)) {     // com port
                            manager.MessageManager.ShowOK("Must select COM port.", "Message");
                            return;
                        }

                        if (!(BaudRate.SelectedItem is int baudRate)) {          // baudrate
                            manager.MessageManager.ShowOK("Must select baud rate.", "Message");
                            return;
                        }

                        // When the toggle is off, no ID or baud writes reach the device; the new
                        // values are only stored on the device object further down.
                        if (SaveConnectionValuesToggle.IsChecked == true) {
                            // Polling is stopped before any device write, so that reads do not
                            // overlap the ID and baud changes. It is restarted at the end of a
                            // successful apply or when the ID or configuration is rejected; any
                            // other early return or an exception leaves it stopped.
                            await device.StopPolling();

                            // The duplicate check compares the upper-cased letter with every other
                            // device's stored DeviceID, so "a" clashes with a device that already
                            // holds "A".
                            if (IDChangedSinceConnected) {
                                // Change ASCIID to modbus using old connection.
                                if (manager.DeviceManager.Devices.Any(x => !ReferenceEquals(x.Value, device) && x.Value.DeviceID == asciiID.ToUpper())) {
                                    manager.MessageManager.ShowOK("Cannot change to target device ID when it is already assigned to another device.", "Message");
                                    await device.StartPolling();
                                    return;
                                } else {
                                    // The ASCII ID is changed first, then the Modbus ID, both over
                                    // the connection's current settings.
                                    await device.ChangeASCIIID(char.Parse((asciiID.ToUpper())));

                                    // Set modbus id
                                    await device.ChangeModbusID(modbusID);

                                    // Cleared only after both writes succeed; if either throws,
                                    // the flag stays set and the next apply repeats both writes.
                                    IDChangedSinceConnected = false;
                                }
                            }

                            // Change baud rate for MANY devices on the same COM port
                            if (BaudChangedSinceConnected) {
                                // Another device counts as sharing the port when its connection
                                // Name matches and its NameOrDefault differs, so the match is by
                                // name and not by object identity.
                                if (manager.DeviceManager.Devices.Any(x => x.Value.Connection.Name == device.Connection.Name && x.Value.NameOrDefault != device.NameOrDefault)) {
                                    if (manager.MessageManager.ShowYesNo("Update all other devices on this COM port to the same baud rate?", "Confirm").Yes) {
                                        var devices = manager.DeviceManager.Devices.Where(x => x.Value.Connection.Name == device.Connection.Name && x.Value.NameOrDefault != device.NameOrDefault);
                                        foreach (var d in devices) {
                                            // Each other device gets its own type's
                                            // ChangeBaudRate; devices of any other DeviceType are
                                            // skipped.
                                            if (d.Value.Type == DeviceType.Cyvira)
                                                await ((Device)d.Value).ChangeBaudRate(baudRate);

                                            if (d.Value.Type == DeviceType.BASIS)
                                                await ((BASISDevice)d.Value).ChangeBaudRate(baudRate);

                                        }
                                    }
                                }

                                // Update current device's baud rate in memory.
                                await device.ChangeBaudRate(baudRate);
                            }
                        }

                        // Update connection setting with modbus and *then* recheck the connection.
                        if (BaudChangedSinceConnected) {
                            // Runs whether or not the toggle is on: the connection takes the new
                            // baud rate and is then closed, and only afterwards is the flag
                            // cleared.
                            await ((ModbusConnection)device.Connection).Update(baudRate: baudRate);
                            await device.Connection.Close();    // so ChangeASCII will work above when they do.

                            BaudChangedSinceConnected = false;
                        }


                        // Used only for the duplicate check below and as the fallback connection
                        // when no existing one is similar.
                        var newConnection = new ModbusConnection(comPort, baudRate);

                        // Checked against a temporary device built from the new IDs and port; this
                        // device itself is left out. A match stops the apply after the ID and baud
                        // writes above have already gone to the device.
                        if (manager.DeviceManager.FindSimilar(new BASISDevice(name, asciiID, newConnection, modbusID: modbusID), x => x.ID != unique.ID).HasValue(out var similar)) {
                            // Polling is restarted only when the toggle is on, which is the only
                            // case in which it was stopped.
                            manager.MessageManager.ShowOK($"Device with same configuration ({similar.Value.NameOrDefault}) already exists.", "Message");
                            if (SaveConnectionValuesToggle.IsChecked == true)
                                await device.StartPolling();
                            return;
                        }

                        // Stored values change only after every check has passed; the ASCII ID is
                        // stored upper-cased, so "b" is kept as "B".
                        device.Name = name;
                        device.DeviceID = asciiID.ToUpper();
                        device.ModbusID = modbusID;
                        // The old connection is closed before the swap. An existing connection
                        // that FindSimilar treats as matching the new one is reused; otherwise the
                        // newly built one is assigned.
                        await device.Connection.Close();
                        device.Connection = manager.DeviceManager.FindSimilar(newConnection).Or(() => newConnection);

                        // StartPolling also runs when the toggle was off, in which case polling
                        // was never stopped.
                        device.PollingRate = TimeSpan.FromMilliseconds(pollingrate);
                        await device.StartPolling();

                        // can't just refresh here - AsciiID is used as in a lot of code as part of the connection to the device. Main unit's button 
                        // will refresh a newly created dialog.
                        Close();

                    } catch (Exception ex) {
                        manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to apply changes."), "Message");
                    }
                });

                CloseButton.Click += (sender, e) => Close();
                ConnectionCancel.Click += (sender, e) => Close();

                // Refresh collects and shows its own load errors.
                WPFUtil.ClickWait(RefreshButton,
                async () => await Refresh());

                // Each tab's cancel button rereads that setting from the device and then closes; a
                // failed read is shown, but the dialog still closes. TotalizerCancel and
                // ControlCancel follow the same pattern.
                WPFUtil.ClickWait(MeasurementsCancel,
                    async () => {
                        try {
                            await UpdateFlowAveraging(device);
                        } catch (Exception ex) {
                            manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to read flow averaging value."), "Message");
                        }
                        Close();
                    });

                WPFUtil.ClickWait(MeasurementsApply,
                    async () => {
                        try {
                            var flowAverage = -1;
                            // The visible panel follows UpdateFlowAveraging: the slider below
                            // firmware 2.7.0, the text box from 2.7.0 up. Only the text box range
                            // 0–2500 is enforced here, so 2600 is rejected.
                            if (Basis1AveragingPanel.Visibility == Visibility.Visible) {
                                if (!StringUtil.ParseInt(FlowAverageSlider.Value.ToString()).HasValue(out var sliderValue)) {
                                    manager.MessageManager.ShowOK("Flow average must be a valid whole integer.", "Message");
                                    return;
                                }
                                flowAverage = sliderValue;
                            } else {
                                if (!StringUtil.ParseInt(FlowAverageTB.Text).HasValue(out var textValue) || textValue < 0 || textValue > 2500) {
                                    manager.MessageManager.ShowOK("Flow average must be a valid whole integer between 0-2500", "Message");
                                    return;
                                }
                                flowAverage = textValue;
                            }

                            if (flowAverage == -1) {
                                manager.MessageManager.ShowOK("Flow average must be a valid whole integer.", "Message");
                                return;
                            }

                            // The value is read back after writing, so the control shows what the
                            // device now holds.
                            await device.Flow.WriteFlowAveraging(flowAverage);
                            await UpdateFlowAveraging(device);
                        } catch (Exception ex) {
                            manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to write flow averaging value."), "Message");
                        }

                        // Kept in its own try so that a failed write still reloads every setting.
                        try {
                            await Refresh();
                        } catch (Exception ex) {
                            manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to apply units."), "Message");
                        }
                    }
                );

                WPFUtil.ClickWait(TotalizerCancel,
                    async () => {
                        try {
                            await UpdateTotalizerConfig(device);
                        } catch (Exception ex) {
                            manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to read totalizer configuration."), "Message");
                        }
                        Close();
                    });
                WPFUtil.ClickWait(TotalizerApply,
                    async () => {
                        try {
                            // The selection must be one of the Named limit-mode entries; its Value
                            // is the enum written to the device.
                            if (TotalizerLimitMode.SelectedItem == null || !(TotalizerLimitMode.SelectedItem is Named<BasisTotalizerLimitMode> item)) {
                                manager.MessageManager.ShowOK("Invalid totalizer limit mode.", "Message");
                                return;
                            }

                            await device.Totalizer.WriteLimitMode(item.Value);
                            // Rereads the limit mode, so the combo box reflects the device after
                            // the write.
                            await UpdateTotalizerConfig(device);

                        } catch (Exception ex) {
                            manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to update totalizer configuration."), "Message");
                        }

                        try {
                            await Refresh();
                        } catch (Exception ex) {
                            manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to apply totalizer config."), "Message");
                        }
                    });

                WPFUtil.ClickWait(ControlCancel,
                    async () => {
                        try {
                            await UpdatePI(device);
                        } catch (Exception ex) {
                            manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to read PID settings."), "Message");
                        }
                        Close();
                    });
                WPFUtil.ClickWait(ControlApply,
                    async () => {
                        // PID
                        try {
                            // Check version first since P, I values are 16 bit if 2.4.0.
                            var device_ver = (await device.ManufactureInfo.Read.ResultOrRun(3)).Version;
                            var PIMax = device_ver.AtLeast(2, 4, 0) ? UInt16.MaxValue : 9999;

                            // When both boxes are empty the PI write is skipped; if either has
                            // text, both must parse and fall within range.
                            if (!string.IsNullOrEmpty(PValue.Text) || !string.IsNullOrEmpty(IValue.Text)) {
                                if (!StringUtil.ParseInt(PValue.Text).HasValue(out var pvalue) || pvalue < 0 || pvalue > PIMax) {
                                    manager.MessageManager.ShowOK($"P value must be a valid integer between 0-{PIMax} (inclusive)", "Message");
                                    return;
                                }
                                if (!StringUtil.ParseInt(IValue.Text).HasValue(out var ivalue) || ivalue < 0 || ivalue > PIMax) {
                                    manager.MessageManager.ShowOK($"I value must be a valid integer between 0-{PIMax} (inclusive)", "Message");
                                    return;
                                }

                                var pi = new BasisPI(pvalue, ivalue);
                                await device.PID.Write(pi);

                                await UpdatePI(device);
                            }
                        }
                        catch (Exception ex) {
                            manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to write PID settings."), "Message");
                        }

                        try {
                            // Setpoint Source
                            Mouse.OverrideCursor = Cursors.Wait;
                            // The source write and both refreshes run inside PausePolling, and a
                            // source is written only when the combo box holds a SetpointSource
                            // value.
                            await device.PausePolling(async () => {
                                if (SetpointSource.SelectedValue is SetpointSource source)
                                    await device.Control.WriteSetpointSource(source);

                                // reread control and data frame since changing setpoint source affects them
                                await device.DataFrame.Refresh();
                                await device.Control.Refresh();
                            });

                            // Update setpoint source and hide unusable setpoints
                            await UpdateSetpointSource(device);
                        }
                        catch (Exception ex) {
                            manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to write Control settings."), "Message");
                        } finally {
                            // The cursor is reset even when the write throws.
                            Mouse.OverrideCursor = null;
                        }

                        // Setpoint Ramp Rate
                        if (SetpointRampRatePanel.Visibility == Visibility.Visible) {
                            // A return from here leaves the PI and setpoint source writes above
                            // already applied to the device.
                            if (!StringUtil.ParseDouble(SetpointRampRateTB.Text).HasValue(out var rampRate)) {
                                manager.MessageManager.ShowOK("Setpoint ramp rate must be a valid number", "Message");
                                return;
                            }

                            // Zero is accepted; only values below it are refused.
                            if (rampRate < 0) {
                                manager.MessageManager.ShowOK("Setpoint ramp rate cannot be a negative value", "Message");
                                return;
                            }

                            if (!(SetpointRampTimeUnit.SelectedItem is Named<UnitOfMeasure> timeUnit)) {
                                manager.MessageManager.ShowOK("Setpoint ramp rate must specify a time unit", "Message");
                                return;
                            }

                            try {
                                // The rate is sent as mass flow with the chosen time unit, for
                                // example 5 flow units per selected time unit.
                                await device.Control.WriteSetpointMaxRampRate(new Reading(new MeasurementInfo(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.MassFlow), timeUnit.Value), rampRate));

                                // Rereads the ramp rate, so the text box and unit show the values
                                // the device stored.
                                await UpdateSetpointRamp(device);
                            }
                            catch (Exception ex) {
                                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to write Setpoint Ramp Rate settings."), "Message");
                            }


                        }
                    }
                );

                // Not awaited: Connect returns while loading continues on a worker thread, and the
                // initial tab is selected right away.
                Refresh();
                if (!String.IsNullOrWhiteSpace(initialTab))
                    NavigateTab(initialTab);
            }
        }

        // tabs in actual order
        private void NavigateTab(string tabName) {
            // Only ListViewItem entries are counted, so the index equals NavMenu's own index only
            // when every item is a ListViewItem.
            var list = NavMenu.Items.OfType<ListViewItem>().ToList();
            var count = list.Count();
            for (int index = 0; index < count; index++) {
                var tab = list[index];
                // Case-insensitive match on the item's Name; when nothing matches, the selection
                // is left unchanged.
                if (String.Equals(tabName, tab.Name, StringComparison.InvariantCultureIgnoreCase)) {
                    NavMenu.SelectedIndex = index;
                    return;
                }
            }
        }

        /// <summary>
        /// Load this device's data into the UI
        /// </summary>
        public async Task Refresh() {
            // The whole load runs inside Task.Run, so every control access below goes through
            // Dispatcher.InvokeAsync.
            await Task.Run(async () => {
                // Before Connect has run both values are None, and Refresh returns without
                // touching the UI.
                if (!Device.HasValue(out var unique) || !Manager.Value.HasValue(out var manager)) {
                    return;
                }

                // Try runs one load step. A TimeoutException sets Cancelled so every later step is
                // skipped, while any other exception is recorded and the next step still runs. For
                // example, a timeout in UpdateFlowAveraging skips the remaining four steps and
                // reports one error.
                bool Cancelled = false;
                var errors = new List<Exception>();
                async Task Try(Func<Task> body) {
                    if (Cancelled) return;
                    try {
                        await body();
                    } catch (TimeoutException ex) {
                        Cancelled = true;
                        errors.Add(ex);
                    } catch (Exception ex) {
                        errors.Add(ex);
                    }
                }

                var device = unique.Value;

                try {
                    // The settings are disabled and the wait cursor is shown for the length of the
                    // load.
                    await Dispatcher.InvokeAsync(() => {
                        Mouse.OverrideCursor = Cursors.Wait;
                        SettingsPresenter.IsEnabled = false;
                    });

                    await Dispatcher.InvokeAsync(() => DeviceName.Text = device.NameOrDefault);

                    // Each step is awaited before the next starts, so device reads never overlap.
                    await Try(async () => await UpdateDeviceIDs(device));
                    await Try(async () => await UpdateFlowAveraging(device));
                    await Try(async () => await UpdateSetpointSource(device));
                    await Try(async () => await UpdateTotalizerConfig(device));
                    await Try(async () => await UpdateSetpointRamp(device));
                    await Try(async () => await UpdatePI(device));

                } catch (Exception ex) {
                    errors.Add(ex);
                } finally {
                    // Runs even when an exception escapes the steps: the cursor is restored, the
                    // controls are re-enabled, and then all recorded errors are shown together in
                    // one message.
                    await Dispatcher.InvokeAsync(() => {
                        Mouse.OverrideCursor = null;
                        SettingsPresenter.IsEnabled = true;
                    });
                    if (errors.Any())
                        manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(new AggregateException(errors), "One or more device settings failed to load.") + Environment.NewLine + "Check the connection to the device.", "Message");
                }
            });
        }

        /// <summary>
        /// Attempt to update the device's totalizer configuration
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private async Task UpdateTotalizerConfig(BASISDevice device) {
            // Each Update method passes three attempts to every device read it makes.
            const int Attempts = 3;
            var version = (await device.ManufactureInfo.Read.ResultOrRun(Attempts)).Version;

            /* Show totalizer settings only on 2.8 and above. */
            if (version.AtLeast(2, 8, 0)) {
                // The limit mode is read only for firmware 2.8.0 or later; older devices keep the
                // totalizer panel hidden.
                var limitMode = await device.Totalizer.ReadLimitMode.Run(Attempts);

                await Dispatcher.InvokeAsync(() => {
                    Totalizer.Visibility = Visibility.Visible;
                    TotalizerLimitMode.SelectedItem = limitModes[(int)limitMode];
                });
            }
        }

        /// <summary>
        /// Attempts to update setpoint ramp rate settings
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private async Task UpdateSetpointRamp(BASISDevice device) {
            const int Attempts = 3;
            var version = (await device.ManufactureInfo.Read.ResultOrRun(Attempts)).Version;

            /* Show setpoint ramp rate settings only on 2.8 and above. */
            if (version.AtLeast(2, 8, 0)) {
                var rampRate = await device.Control.ReadSetpointMaxRampRate.Run(Attempts);

                await Dispatcher.InvokeAsync(() => {
                    SetpointRampRatePanel.Visibility = Visibility.Visible;

                    // Item1 is the rate reading and Item2 its time unit. A reading without a value
                    // shows "0", and a reading without a unit leaves the flow unit label empty.
                    SetpointRampRateTB.Text = rampRate.Item1.Value.HasValue(out var _rampRate) ? _rampRate.ToStringFull(0) : "0";
                    SetpointRampFlowUnit.Text = rampRate.Item1.Info.Unit.HasValue(out var _flowUnit) ? _flowUnit.Name : "";
                    // Matched by unit ID; when no listed unit matches, for example a unit with an
                    // ID of 2 or below, the selection becomes null.
                    SetpointRampTimeUnit.SelectedItem = setpointRampTimeUnits.FirstOrDefault(x => x.Value.ID == rampRate.Item2.ID);
                });
            }
        }

        /// <summary>
        /// Attempt to update BASIS device IDs
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private async Task UpdateDeviceIDs(BASISDevice device) {
            const int Attempts = 3;
            // The Modbus ID is read from the device, while the ASCII ID comes from the stored
            // DeviceID without a device read.
            var modbus = await device.ManufactureInfo.ReadModbusID.Run(Attempts);
            var ascii = device.DeviceID;

            await Dispatcher.InvokeAsync(() => {
                ModbusID.Text = modbus.ToString();
                ASCIIID.Text = ascii;
            });
        }

        /// <summary>
        /// Attempt to update available setpoint sources and currently selected setpoint source
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private async Task UpdateSetpointSource(BASISDevice device) {
            const int Attempts = 3;
            // Both reads finish before the dispatcher call, so the list and the selection change
            // together.
            var available = await device.Control.ReadAvailableSetpointSources.ResultOrRun(Attempts);
            var setpointSource = await device.Control.ReadSetpointSource.ResultOrRun(Attempts);

            await Dispatcher.InvokeAsync(() => {
                // The list is replaced first, so the selected value can be found among the new
                // items.
                WPFUtil.SetItemsSource(SetpointSource, available);
                SetpointSource.SelectedValue = setpointSource;
            });
        }

        /// <summary>
        /// Attempt to update basis flow averaging
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private async Task UpdateFlowAveraging(BASISDevice device) {
            const int Attempts = 3;
            // The version and the averaging value are both read before the UI changes; 2.7.0 or
            // later uses the text box, and older firmware uses the slider.
            var mfg = await device.ManufactureInfo.Read.ResultOrRun(Attempts);
            var avg = await device.Flow.ReadFlowAveraging.Run(Attempts);

            await Dispatcher.InvokeAsync(() => {
                if (mfg.Version.AtLeast(2, 7, 0)) {
                    Basis1AveragingPanel.Visibility = Visibility.Collapsed;
                    Basis2AveragingPanel.Visibility = Visibility.Visible;
                    FlowAverageTB.Text = avg.ToString();
                } else {
                    Basis1AveragingPanel.Visibility = Visibility.Visible;
                    Basis2AveragingPanel.Visibility = Visibility.Collapsed;

                    // Setting Value raises ValueChanged, which updates FlowAverageMS through the
                    // converter wired in Connect.
                    FlowAverageSlider.Value = avg;
                }
            });
        }

        /// <summary>
        /// Attempt update device PID
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private async Task UpdatePI(BASISDevice device) {
            const int Attempts = 3;
            var version = (await device.ManufactureInfo.Read.ResultOrRun(Attempts)).Version;

            /* Hide PID parameters performed by 2.4 and above if device does not fit this check. */
            if (version.AtLeast(2, 4, 0)) {
                // The fields are filled only when the result is a BasisPI; otherwise their
                // previous text stays.
                var pid = await device.PID.Read.Run(Attempts);

                await Dispatcher.InvokeAsync(() => {
                    if (pid is BasisPI pi) {
                        PValue.Text = pi.P.ToString();
                        IValue.Text = pi.I.ToString();
                    }
                });
            } else {
                await Dispatcher.InvokeAsync(() => PIDPanel.Visibility = Visibility.Collapsed);
            }
        }
    }
}
