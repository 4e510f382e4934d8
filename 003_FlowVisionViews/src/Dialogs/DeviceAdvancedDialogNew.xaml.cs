using Cyvira.Core.Commands;
using Cyvira.Core.Commands.EEPROM;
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
        /// Device and Manager stay None until Connect runs. Refresh returns without doing anything
        /// while either is empty.
        /// </summary>
        public Option<Unique<Device>> Device => _Device.Value;
        private readonly Locked<Option<Unique<Device>>> _Device = LockedUtil.Locked(Option<Unique<Device>>.None);
        private readonly Locked<Option<AppManagerFV>> Manager = LockedUtil.Locked(Option<AppManagerFV>.None);

        public DeviceAdvancedDialogNew()
        {
            InitializeComponent();
        }


        #region private backing variables

        private bool Connected;
        private bool BaudChangedSinceConnected;
        private bool IDChangedSinceConnected;

        private IEnumerable<Named<UnitOfMeasure>> setpointRampTimeUnits;

        #endregion

        public ObservableCollection<ComposedGasViewModel> NewMixtureGases;

        #region controls

        internal Grid MainGrid;
        internal ListView NavMenu;
        internal StackPanel ConnectionPanel;
        internal TextBox DeviceNameTextbox;
        internal ComboBox ConnectionType;
        internal UniformGrid SerialPortPanel;
        internal ComboBox COMPort;
        internal ComboBox BaudRate;
        internal ComboBox DeviceID;
        internal TextBox PollingRate;
        internal ToggleButton SaveConnectionValuesToggle;
        internal Button ConnectionCancel;
        internal Button ConnectionApply;
        internal Grid UnitsPanel;
        internal ComboBox PressureUnits;
        internal ComboBox TemperatureUnits;
        internal ComboBox VolFlowUnits;
        internal ComboBox MassFlowUnits;
        internal ComboBox VolUnits;
        internal ComboBox MassUnits;
        internal StackPanel Averaging;
        internal TextBox FlowAverage;
        internal TextBox PressureAverage;
        internal StackPanel STPPanel;
        internal TextBox STPTemp;
        internal TextBox STPPress;
        internal StackPanel NTPPanel;
        internal TextBox NTPTemp;
        internal TextBox NTPPress;
        internal Button MeasurementsCancel;
        internal Button MeasurementsApply;
        internal ListViewItem Control;
        internal Grid ControlPanel;
        internal ComboBox SetpointSource;
        internal ComboBox ControlType;
        internal Grid ValveOffsetPanel;
        internal TextBox ValveOffset;
        internal Grid SetpointRampRatePanel;
        internal TextBox SetpointRampRateTB;
        internal TextBlock SetpointRampFlowUnit;
        internal ComboBox SetpointRampTimeUnit;
        internal Grid PIDPanel;
        internal ComboBox PIDTypes;
        internal TextBox PValue;
        internal TextBox DValue;
        internal TextBox IValue;
        internal TextBlock ILabel;
        internal Grid AutoTarePanel;
        internal ToggleButton AutoTareEnabled;
        internal TextBox AutoTareDelay;
        internal Button ControlCancel;
        internal Button ControlApply;
        internal ListViewItem ComposerTab;
        internal Grid ComposerBlendsPanel;
        internal ListView ComposerBlendsListView;
        internal StackPanel NoMixturesPanel;
        internal Grid ComposerAddBlendPanel;
        internal ComboBox ComposerAddBlendGasSelect;
        internal TextBox ComposerAddBlendGasPercentTextbox;
        internal Button BalancePercentButton;
        internal Button ComposerAddGasButton;
        internal ListView ComposerAddBlendListView;
        internal TextBlock NewMixInvalidText;
        internal Grid AddBlendTextPanel;
        internal TextBox ComposerBlendNameTextBox;
        internal Button ComposerAddBlendButton;
        internal ListViewItem TotalizerTab;
        internal Grid TotalizerPanel;
        internal ComboBox TotalizerType;
        internal Button TotalizerCancel;
        internal Button TotalizerApply;
        internal ListViewItem EEPROMTab;
        internal Grid EEPROMPanel;
        internal ToggleButton SaveSetpointEEPROM;
        internal ToggleButton SaveGasEEPROM;
        internal Button EEPROMCancel;
        internal Button EEPROMApply;
        internal Button RefreshButton;
        internal Button DeleteButton;
        internal TextBlock DeviceName;
        internal StackPanel NotConnected;
        internal Button CloseButton;
        internal ContentPresenter SettingsPresenter;

        #endregion


        /// <summary>
        /// Must be called once, on the UI thread, before the dialog is used. A second call throws.
        /// Every button handler is wired here and captures this device and manager.
        /// </summary>
        public void Connect(AppManagerFV manager, Unique<Device> unique, string initialTab = null)
        {
            Dispatcher.VerifyAccess();
            // This guard stops handlers from being subscribed twice. A second subscription would
            // make each Apply send its commands twice.
            if (Connected)
                throw new InvalidOperationException("UI already connected.");
            Connected = true;

            NewMixtureGases = new ObservableCollection<ComposedGasViewModel>();
            ComposerBlendsListView.ItemsSource = ImmutableList<ComposerGasViewModel>.Empty;
            ComposerAddBlendListView.ItemsSource = NewMixtureGases;

            _Device.Value = unique;
            var device = unique.Value;
            Manager.Value = manager;

            NotConnected.Visibility = Visibility.Hidden;
            ComposerTab.Visibility = Visibility.Hidden;
            AddBlendTextPanel.Visibility = Visibility.Hidden;
            BalancePercentButton.Visibility = Visibility.Hidden;
            SetpointRampRatePanel.Visibility = Visibility.Hidden;

            // Only time-interval units with an ID of 60 or more are offered for the ramp rate.
            // UpdateSetpointRamp matches the device's unit against this same list, so a unit
            // outside it leaves the selection empty.
            setpointRampTimeUnits = FeatureProperties.Units.TimeInterval.Table.Where(x => x.ID >= 60).Select(ObjectUtil.Named);
            SetpointRampTimeUnit.SetItemsSource(setpointRampTimeUnits);

            PressureUnits.ItemsSource = FeatureProperties.Units.Pressure.Table;
            TemperatureUnits.ItemsSource = FeatureProperties.Units.Temperature.Table;
            VolFlowUnits.ItemsSource = FeatureProperties.Units.VolumetricFlow.Table;
            MassFlowUnits.ItemsSource = FeatureProperties.Units.MassFlow.TableWithTrueMassFlow;
            VolUnits.ItemsSource = FeatureProperties.Units.Volume.Table;
            MassUnits.ItemsSource = FeatureProperties.Units.Mass.TableWithTrueMass;

            PressureUnits.DisplayMemberPath = "Name";
            TemperatureUnits.DisplayMemberPath = "Name";
            VolFlowUnits.DisplayMemberPath = "Name";
            MassFlowUnits.DisplayMemberPath = "Name";
            VolUnits.DisplayMemberPath = "Name";
            MassUnits.DisplayMemberPath = "Name";

            ComposerAddBlendGasSelect.SelectionChanged += delegate
            {
                CheckComposerAddMixtureValid();
            };

            TotalizerType.ItemsSource = new[] { Cyvira.Core.Data.TotalizerType.Volumetric, Cyvira.Core.Data.TotalizerType.Mass };
            PIDTypes.SetItemsSource(new Named<PIDType>[] { ObjectUtil.Named(PIDType.PD_PDF, "PD/PDF"), ObjectUtil.Named(PIDType.PDDI, "PDDI") });

            if (device.HasCustomName)
            {
                DeviceName.Text = device.NameOrDefault;
                DeviceNameTextbox.Text = device.NameOrDefault;
            }

            DeviceName.SetResourceReference(TextBlock.ForegroundProperty, "CyviraText");

            COMPort.ItemsSource = ModbusConnection.Ports;
            BaudRate.ItemsSource = BaudRates.Standard;

            if (device.Connection is ModbusConnection mc)
            {
                COMPort.SelectedItem = mc.COMPort;
                // Restricts the baud list when the connection is marked as compatible-only. If the
                // saved baud is not in that list, no baud is selected.
                if (mc.CompatibleBaudsOnly.HasValue(out var onlyCompat) && onlyCompat)
                {
                    BaudRate.ItemsSource = BaudRates.Compatible;
                    if (BaudRates.Compatible.Any(x => x == mc.Baud))
                        BaudRate.SelectedItem = BaudRates.Compatible.FirstOrDefault(x => x == mc.Baud);
                }
                else
                {
                    BaudRate.SelectedItem = BaudRates.Basis.FirstOrDefault(x => x == mc.Baud);
                }

            }
            else if (device.Connection is BLEConnection)
            {
                COMPort.Visibility = Visibility.Hidden;
                BaudRate.Visibility = Visibility.Hidden;
            }

            // For gas devices, the composer blend list is kept live from the device's table
            // results. The subscription is disposed when the window closes. The Composer tab shows
            // only while at least one blend exists.
            if (device.Type == DeviceType.Gas)
                WPFUtil.DisposeOnWindowClose(((Cyvira.Core.Commands.Gas)device.Gas).COMPOSER.ReadTable.Results
                    .Select(x => x.Select(z => new ComposerGasViewModel(z)).ToImmutableList())
                    .ObserveOnWPF()
                    .Subscribe(x =>
                {
                    ComposerBlendsListView.ItemsSource = x;
                    ComposerTab.Visibility = x.Any() ? Visibility.Visible : Visibility.Hidden;
                    NoMixturesPanel.Visibility = !x.Any() ? Visibility.Visible : Visibility.Hidden;
                }), this);

            // IDs 65 to 90 are the letters A to Z. The extended symbols are appended only when
            // that setting is on.
            var labels = Enumerable.Range(65, 26).Select(x => ((char)x).ToString());
            var extendedLabels = new[] { "<", ">", "^", "[", "]", "\\", "_", "`", "!", "#", "$", "%" };
            DeviceID.ItemsSource = manager.Settings.IsExtendedCharactersEnabled ? labels.Concat(extendedLabels) : labels;
            // If the device's ID is not in the offered list, the selection stays empty.
            DeviceID.SelectedItem = device.DeviceID;

            PollingRate.Text = ((int)device.PollingRate.TotalMilliseconds).ToString();
            CloseButton.Click += delegate
            {
            };

            RefreshButton.ClickWait(Refresh);



            BalancePercentButton.Click += delegate
            {
                ComposerAddBlendGasSelect.SelectedIndex = -1;
                CheckComposerAddMixtureValid();
            };

            ComposerAddBlendButton.ClickWait(async () =>
            {
                // A fixed one-second wait runs before the blend is created.
                await Task.Delay(1000);

                await device.Gas.COMPOSER.CreateGasBlend.IntoOtherMemoryLocations(ComposerBlendNameTextBox.Text, NewMixtureGases);

                NewMixtureGases.Clear();
                ComposerAddBlendGasSelect.SelectedIndex = -1;
                await Refresh();
            });

            ComposerAddGasButton.Click += delegate
            {
                // New gases start at 0 percent. A mixture only becomes valid once the percentages
                // are filled in to total 100.
                NewMixtureGases.Add(new ComposedGasViewModel(((Named<Cyvira.Core.Data.Gas>)ComposerAddBlendGasSelect.SelectedItem).Value, 0));
                ComposerAddBlendGasSelect.SelectedIndex = -1;
                CheckComposerAddMixtureValid();
            };            

            // These flags are set on any selection change, including the ones made
            // programmatically during Connect.
            DeviceID.SelectionChanged += delegate { IDChangedSinceConnected = true; };
            BaudRate.SelectionChanged += delegate { BaudChangedSinceConnected = true; };

            DeleteButton.ClickWait(async () =>
            {
                var result = manager.MessageManager.ShowYesNoCancel("Delete the selected gas blend?");
                if (result == ResultOption.Yes)
                {

                    // Deletion recalls memory location "0D" and then rewrites the PID setpoint
                    // values to volatile memory. The list is refreshed afterwards.
                    await device.Gas.COMPOSER.RecallGasBlend.WithMemoryLocation("0D");
                    await WritePidSetpointValues.ToVolatileMemory(device, manager);
                    await Refresh();
                }
            });

            ConnectionApply.ClickWait(async () =>
            {
                var name = DeviceNameTextbox.Text;
                // An empty name box clears the custom name instead of storing an empty string.
                if (!name.IsEmpty())
                    device.Name = name;
                else
                    device.Name = null;

                // Connection settings are taken from the form only for "Serial Port". For any
                // other type, the existing ID, port, baud and polling rate are kept.
                var connectionType = ((TextBlock)ConnectionType.SelectedItem).Text;
                if (connectionType == "Serial Port")
                {
                    device.DeviceID = (string)DeviceID.SelectedValue;
                    if (device.IsModbus() && device.Connection is ModbusConnection mc2)
                    {
                        mc2.COMPort = (string)COMPort.SelectedValue;
                        mc2.Baud = (int)BaudRate.SelectedValue;
                    }

                    // A polling rate that does not parse as an integer is ignored. The previous
                    // rate then stays in effect.
                    var pollingRate = PollingRate.Text.ToIntInvariant();
                    if (pollingRate.HasValue)
                        device.PollingRate = TimeSpan.FromMilliseconds(pollingRate.Value);
                }

                // A conflicting device only produces a warning. The connection is still attempted.
                var hasConflictingDevice = manager.HasOther(device);
                if (hasConflictingDevice)
                    manager.MessageManager.ShowOK("Conflicting device detected. If connection fails or device loses communication please change values and reconnect.");

                // Settings are saved before connecting, so they persist even if the connection
                // fails.
                if (SaveConnectionValuesToggle.IsChecked == true)
                    manager.Settings.Save(device, SaveTo.Connection);

                await device.ConnectWithLogging();

                if (connectionType == "BLE")
                {
                    ((TextBlock)this.ConnectionType.SelectedItem).Text = "Serial Port";
                }

                COMPort.Visibility = Visibility.Visible;
                BaudRate.Visibility = Visibility.Visible;
                UnitsPanel.IsEnabled = true;

                manager.DeviceChanged();
            });

            MeasurementsCancel.ClickWait(Refresh);

            MeasurementsApply.ClickWait(async () =>
            {
                var success = true;
                // Each unit and field step runs on its own, so one failure does not stop the rest.
                // Any failure turns on the single warning at the end.
                var steps = new Action[]
                {
                    () => {
                        if (PressureUnits.SelectedIndex != -1)
                        {
                            device.Units.Pressure.Source.OrDefault().IfHasValue(x => x(((Named<UnitOfMeasure>)PressureUnits.SelectedItem).Value));
                        }
                    },
                    () => {
                        if (TemperatureUnits.SelectedIndex != -1)
                        {
                            device.Units.Temperature.Source.OrDefault().IfHasValue(x => x(((Named<UnitOfMeasure>)TemperatureUnits.SelectedItem).Value));
                        }
                    },
                    () => {
                        if (VolFlowUnits.SelectedIndex != -1)
                        {
                            device.Units.VolumetricFlow.Source.OrDefault().IfHasValue(x => x(((Named<UnitOfMeasure>)VolFlowUnits.SelectedItem).Value));
                        }
                    },
                    () => {
                        if(MassFlowUnits.SelectedIndex != -1)
                        {
                            device.Units.MassFlow.Source.OrDefault().IfHasValue(x => x(((Named<UnitOfMeasure>)MassFlowUnits.SelectedItem).Value));
                        }
                    },
                    () => {
                        if(VolUnits.SelectedIndex != -1)
                        {
                            device.Units.Volume.Source.OrDefault().IfHasValue(x => x(((Named<UnitOfMeasure>)VolUnits.SelectedItem).Value));
                        }

                    },
                    () => {
                        if(MassUnits.SelectedIndex !=-1)
                        {
                            device.Units.Mass.Source.OrDefault().IfHasValue(x => x(((Named<UnitOfMeasure>)MassUnits.SelectedItem).Value));
                        }

                    },
                    () => {
                        var flowResult = FlowAverage.Text;
                        // Blank fields are skipped. Text that does not parse is sent as 0.
                        if (!string.IsNullOrWhiteSpace(flowResult) && device.FlowAveraging.Source.OrDefault().TryGetValue(out var setter))
                            setter(flowResult.ToIntInvariant() ?? 0);
                    },
                    () => {
                        var pressResult = PressureAverage.Text;
                        if (!string.IsNullOrWhiteSpace(pressResult) && device.PressureAveraging.Source.OrDefault().TryGetValue(out var setter))
                            setter(pressResult.ToIntInvariant() ?? 0);
                    },
                    () => {
                        if (!STPTemp.Text.IsWhitespace()) {
                            // Reference-condition fields accept integers only. Unparseable text
                            // becomes 0, and a missing setter makes the step do nothing.
                            var stpTemp = STPTemp.Text.ToIntInvariant() ?? 0;
                            device.Gas.ConditionsToSTP.Temperature.Source.TryGetValue(out var setter);
                            setter?.Invoke(new SerializableWrapper<double>((double)stpTemp).Value);
                        }
                    },
                    () => {
                        if (!STPPress.Text.IsWhitespace()) {
                            var stpPress = STPPress.Text.ToIntInvariant() ?? 0;
                            device.Gas.ConditionsToSTP.Pressure.Source.TryGetValue(out var setter);
                            setter?.Invoke(new SerializableWrapper<double>((double)stpPress).Value);
                        }
                    },
                    () => {
                        if (!NTPTemp.Text.IsWhitespace()) {
                            var ntpTemp = NTPTemp.Text.ToIntInvariant() ?? 0;
                            device.Gas.ConditionsToNTP.Temperature.Source.TryGetValue(out var setter);
                            setter?.Invoke(new SerializableWrapper<double>((double)ntpTemp).Value);
                        }
                    },
                    () => {
                        if (!NTPPress.Text.IsWhitespace()) {
                            var ntpPress = NTPPress.Text.ToIntInvariant() ?? 0;
                            device.Gas.ConditionsToNTP.Pressure.Source.TryGetValue(out var setter);
                            setter?.Invoke(new SerializableWrapper<double>((double)ntpPress).Value);
                        }
                    }
                };

                foreach (var step in steps)
                {
                    try
                    {
                        step();
                    }
                    catch (Exception)
                    {
                        success = false;
                    }
                }

                device.RefreshAll();

                if (!success)
                {
                    manager.MessageManager.ShowOK("There was a problem reading some fields from the device. Check the connection to the device.");
                }
            });

            PIDTypes.SelectionChanged += delegate
            {
                // PDDI shows its third gain as "V" instead of "I". Refresh sets the same label.
                ILabel.Text = ((Named<PIDType>)PIDTypes.SelectedItem).Value == PIDType.PD_PDF ? "I" : "V";
            };

            ControlCancel.ClickWait(Refresh);

            ControlApply.ClickWait(async () =>
            {
                var success = true;
                // Control steps run in order, each awaited on its own. An exception in one marks
                // failure but does not stop the later steps.
                var steps = new Func<Task>[]
                {

                async () => {
                    var selection = (SetpointSource)SetpointSource.SelectedValue;
                    var commandable = device.AsCommandable();
                        switch (selection)
                        {
                            case Cyvira.Core.Data.SetpointSource.I2C:
                                await commandable.SetpointSourceI2CCommand.Run();
                                break;

                            case Cyvira.Core.Data.SetpointSource.Serial:
                                await commandable.SetpointSourceSerialCommand.Run();
                                break;

                            case Cyvira.Core.Data.SetpointSource.Analog:
                                await commandable.SetpointSourceAnalogCommand.Run();
                                break;

                            case Cyvira.Core.Data.SetpointSource.Ethernet:
                                await commandable.SetpointSourceEthernetCommand.Run();
                                break;

                            case Cyvira.Core.Data.SetpointSource.DeviceNet:
                                await commandable.SetpointSourceDeviceNetCommand.Run();
                                break;

                            case Cyvira.Core.Data.SetpointSource.Profinet:
                                await commandable.SetpointSourceProfinetCommand.Run();
                                break;

                            default:
                                // Any source not listed above is treated as a preset index and
                                // sent as its integer value.
                                await commandable.PresetSetpointCommand.Run((SerializableWrapper<int>)selection);
                                break;
                        }

                    },
                async () => {
                    // Control type is only written when the device reports a serial setpoint
                    // source. For any other source this step is skipped and cannot affect the
                    // success flag.
                    if(device.ControlLoop.SetpointSource != Cyvira.Core.Data.SetpointSource.Serial) return;

                    var selection = (ControlType)ControlType.SelectedValue;
                    Command<Void, ResultOption> command;
                    if (selection == Cyvira.Core.Data.ControlType.PressureControlClosed)
                        command = device.ControlLoop.Type.PressureControlClosedCommand;
                    else if (selection == Cyvira.Core.Data.ControlType.PressureControlOpen)
                        command = device.ControlLoop.Type.PressureControlOpenCommand;
                    else if (selection == Cyvira.Core.Data.ControlType.FlowControlClosed)
                        command = device.ControlLoop.Type.FlowControlClosedCommand;
                    else if (selection == Cyvira.Core.Data.ControlType.VolumetricControlClosed)
                        command = device.ControlLoop.Type.VolumetricControlClosedCommand;
                    else if (selection == Cyvira.Core.Data.ControlType.MassControlClosed)
                        command = device.ControlLoop.Type.MassControlClosedCommand;
                    else //shouldn't hit this, just a safety measure
                        command = device.ControlLoop.Type.FlowControlClosedCommand;

                    // A pressure device always gets the closed-loop pressure command, whatever the
                    // combo box holds. The selection above matters only for non-pressure devices.
                    if (device.IsPressureDevice(out var pressureDevice))
                    {
                        command = pressureDevice.AsCommandable().ControlLoop.Type.PressureControlClosedCommand;
                    }

                    // Success is assigned here rather than ANDed, so this result overwrites any
                    // failure recorded by the setpoint-source step. Only a result of No counts as
                    // success for this step.
                    success = (await command.Run()) == ResultOption.No;
                },
                async () => {
                    var noValveOffset = ((string)ValveOffset.Text).IsWhitespace();
                    if(noValveOffset) return;

                    //Have to do this weird dance because the UM304 with Gas Valve reports Profinet as one of it's setpoint options, but doesn't support Profinet
                    var selection = (SetpointSource)SetpointSource.SelectedValue;
                    var manufacture = await device.ManufactureInfo.Read.ResultOrRun();
                    // The valve offset is not sent for Analog or Display sources. It is also not
                    // sent for Profinet when the serial number starts with "UM-". Because && binds
                    // tighter than ||, the serial-number test applies to the Profinet case alone.
                    if (!(selection == Cyvira.Core.Data.SetpointSource.Analog || selection == Cyvira.Core.Data.SetpointSource.Display || selection == Cyvira.Core.Data.SetpointSource.Profinet && device.SerialNumber.Value.Original.StartsWith("UM-")))
                        await device.AsCommandable().ValveOffsetCommand.Run((SerializableWrapper<double>)((string)ValveOffset.Text).ToIntInvariant().Value);
                },
                async () => {
                    // The ramp rate is sent in the device's current volumetric flow unit, per the
                    // selected time unit. Both the text and the time unit must be present.
                    if (!SetpointRampRateTB.Text.IsWhitespace() && !SetpointRampTimeUnit.SelectedItem.IsNull())
                    {
                        await device.AsCommandable().ControlLoop.SetpointMaxRampRate.Run(new SerializableTuple<Reading, UnitOfMeasure>
                        {
                            Value = new Reading(((string)SetpointRampRateTB.Text).ToIntInvariant().Value, device.Units.VolumetricFlow.Active.Value, device.FlowType.Active),
                            Second = ((Named<UnitOfMeasure>)SetpointRampTimeUnit.SelectedItem).Value
                        });
                    }
                },
                async () => {
                    var selection = ((Named<PIDType>)PIDTypes.SelectedItem).Value;
                    if(selection == PIDType.PD_PDF)
                    {
                        var command = FlowControlClosedPDPDFCommand.Specify(device);
                        // The gains parse as integers only, and .Value throws on empty or
                        // non-numeric text. The surrounding try/catch turns that into a failure.
                        await command.Run((
                            _P: (SerializableWrapper<double>)((string)PValue.Text).ToIntInvariant().Value,
                            _D: (SerializableWrapper<double>)((string)DValue.Text).ToIntInvariant().Value,
                            _I: (SerializableWrapper<double>)((string)IValue.Text).ToIntInvariant().Value
                        ));
                    }
                    else if(selection == PIDType.PDDI)
                    {
                        var command = FlowControlClosedPDDICommand.Specify(device);
                        await command.Run((
                            _P: (SerializableWrapper<double>)((string)PValue.Text).ToIntInvariant().Value,
                            _D: (SerializableWrapper<double>)((string)DValue.Text).ToIntInvariant().Value,
                            _I: (SerializableWrapper<double>)((string)IValue.Text).ToIntInvariant().Value
                        ));
                    }
                },
                async () => {
                    // Auto-tare enable is always written. The delay is sent only when auto-tare is
                    // enabled and the value is a defined AutoTareDelay member. Otherwise success
                    // is cleared.
                    await device.AsCommandable().ControlLoop.AutoTareModification.Read.Run();
                    await device.AsCommandable().AutoTareEnabledCommand.Run(new SerializableWrapper<bool>((bool)AutoTareEnabled.IsChecked));
                    if ((bool)AutoTareEnabled.IsChecked && !AutoTareDelay.Text.IsWhitespace())
                    {
                        var autoTareDelay = ((string)AutoTareDelay.Text).ToIntInvariant() ?? 0;
                        if (Enum.IsDefined(typeof(AutoTareDelay), autoTareDelay))
                            await device.AsCommandable().AutotareDelayCommand.Run((AutoTareDelay)autoTareDelay);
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

                device.RefreshAll();

                if (!success)
                {
                    manager.MessageManager.ShowOK("There was a problem reading some fields from the device. Check the connection to the device.");
                }
            });

            TotalizerCancel.ClickWait(Refresh);

            TotalizerApply.ClickWait(async () =>
            {
                var success = true;
                try
                {
                    // Index 0 maps to totalizer type 1 and index 1 maps to type 2. With no
                    // selection, only the peak-flow reset runs.
                    var selection = TotalizerType.SelectedIndex;

                    if (selection == 0)
                        await device.AsCommandable().TotalizerCommand.Run((
                            _Type: ((SerializableWrapper<int>)1),
                            _ResetOnPowerUp: (SerializableWrapper<bool>)((bool)TotalizerOnPowerUp.IsChecked)
                        ));

                    else if (selection == 1)
                        await device.AsCommandable().TotalizerCommand.Run((
                            _Type: ((SerializableWrapper<int>)2),
                            _ResetOnPowerUp: (SerializableWrapper<bool>)((bool)TotalizerOnPowerUp.IsChecked)
                        ));

                    // The peak flow is reset on every apply, whatever totalizer type was chosen.
                    await device.AsCommandable().ResetPeakFlowCommand.Run();
                }
                catch
                {
                    success = false;
                }

                device.RefreshAll();

                if (!success)
                {
                    manager.MessageManager.ShowOK("There was a problem reading some fields from the device. Check the connection to the device.");
                }
            });

            EEPROMCancel.ClickWait(Refresh);

            EEPROMApply.ClickWait(async () =>
            {
                if (SaveSetpointEEPROM.IsChecked == true)
                {
                    // The preset setpoint is read and written straight back. This stores the
                    // current value in permanent memory without changing it.
                    await device.AsCommandable().WritePresetSetpointCommand.Run((await device.AsCommandable().ReadPresetSetpointCommand.Run<SerializableWrapper<int>>()));
                }

                if (SaveGasEEPROM.IsChecked == true)
                {
                    // The active gas is written back the same way as the setpoint, using the value
                    // just read.
                    await device.AsCommandable().WriteActiveGasCommand.Run((await device.AsCommandable().ReadActiveGasCommand.Run()));

                    // The gas table is copied into a fixed array of 20 entries. Slots past the
                    // length read back stay at their default. If the device returns more than 20
                    // entries, CopyTo throws.
                    var zeroGasTable = new EEPROMGasS[20];
                    (await device.AsCommandable().ReadGasTableCommand.Run()).CopyTo(zeroGasTable, 0);

                    await device.AsCommandable().WriteGasTableCommand.Run(zeroGasTable.ToImmutableArray());
                }
                device.RefreshAll();
            });

            // This call is not awaited. Connect returns while the first load is still running.
            Refresh();

            // Initial navigation for UI Tests
            if (!String.IsNullOrWhiteSpace(initialTab))
            {
                NavigateTab(initialTab);
            }
        }

        /// <summary>
        /// Matches the tab name to each ListViewItem's Name, ignoring case. An unknown name leaves
        /// the current selection unchanged.
        /// </summary>
        private void NavigateTab(string tabName)
        {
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

        /// <summary>
        /// Does the device I/O on a worker thread and touches controls only through the Dispatcher.
        /// The cursor and panel are disabled during the load and restored in finally, even after an
        /// error.
        /// </summary>
        public async Task Refresh()
        {
            await Task.Run(async () =>
            {
                if (!(Device.HasValue(out var unique) && Manager.Value.HasValue(out var manager)))
                {
                    return;
                }

                var device = unique.Value;
                List<Exception> errors = new List<Exception>();
                try
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        NotConnected.Visibility = Visibility.Hidden;
                        Mouse.OverrideCursor = Cursors.Wait;
                        SettingsPresenter.IsEnabled = false;
                    });

                    var mani = await device.ManufactureInfo.Read.ResultOrRun();
                    var version = mani.Version;

                    // Firmware versions containing "-E" or "-P" limit the baud list to compatible
                    // rates. The connection is flagged so that the next Connect keeps that list.
                    if (version.Original.Contains("-E") || version.Original.Contains("-P"))
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            BaudRate.ItemsSource = BaudRates.Compatible;
                        });
                        ((ModbusConnection)device.Connection).CompatibleBaudsOnly = true;
                    }

                    await Dispatcher.InvokeAsync(MeasurementPanel);
                    await Dispatcher.InvokeAsync(() => SetpointRampRatePanel.Visibility);

                    if (version.Is6VPlus)
                    {
                        await TryLogError(async () =>
                        {
                            // The setpoint source and the preset are read in parallel, and both
                            // must finish before they are interpreted.
                            var setpointTask = device.Control.SetpointSource.Read.Run();
                            var presetTask = device.Control.PresetSetpoint.Read.Run();
                            await Task.WhenAll(setpointTask, presetTask);
                            var (setpointReading, setpointUnit) = setpointTask.Result;
                            var (presetReading, _) = presetTask.Result;

                            var containsSetpoint = FeatureProperties.InterpretControlSetpointSource(setpointReading.Value.Value, presetReading.Value.Value, out var setting, out var preset);

                            // A null setting is treated as 0 so the comparisons below stay valid.
                            if (setting.IsNull())
                                setting = 0;

                            var sourceUnit = setpointUnit.ID == setting;
                            var presetUnit = presetReading.Info.Unit.Select(x => x.ID == preset.ID).OrDefault();
                            Action setComboBox = null;
                            if (!sourceUnit)
                            {
                                if (!presetUnit)
                                {
                                    // A setting from 156 to 218 inclusive selects Preset. Other
                                    // unmatched settings show an error text only when a setpoint
                                    // was found.
                                    if (setting >= 156 && setting <= 218)
                                        setComboBox = () => SetpointSource.SelectedItem = SetpointSourceSelection.Preset;
                                    else if (containsSetpoint)
                                        setComboBox = () => SetpointSource.Text = $"Error - Unknown ({setting}/{preset})";
                                }
                                else
                                {
                                    setComboBox = () => SetpointSource.SelectedItem = ((SetpointSourceSelection)setting.Value);
                                    // The preset constant is written only when the preset ID falls
                                    // inside 156 to 218.
                                    for (var i = 156; i <= 218; i++)
                                    {
                                        if (i == preset.ID)
                                            await device.Control.PresetSetpoint.Constant(Flow.In(Flow.Preset(i)));
                                    }
                                }
                            }
                            else
                            {
                                setComboBox = () => SetpointSource.Text = device.Control.SetpointSource.Read.Info.OptionFor(setting.Value).OrDefault;
                            }

                            if (setComboBox != null)
                                await Dispatcher.InvokeAsync(setComboBox);
                        });
                    }

                    await TryLogError(async () =>
                    {
                        await device.ValveOffsetPolicty.Read.ResultOrRun();
                        await UpdateValveOffset(device);
                    });

                    await TryLogError(async () =>
                    {
                        await UpdateSetpointRamp(device);
                    });
                    
                    await TryLogError(async () =>
                    {
                        var constants = await device.Control.LoopPIDConstants.Read.ResultOrRun();
                        var setting = constants as PDPDFPIDConstants;
                        // Constants that are not PD/PDF are cast to PDDI. Any other type throws,
                        // and TryLogError records that.
                        if (setting.IsNull())
                        {
                            await Dispatcher.InvokeAsync(() =>
                            {
                                PIDTypes.SelectedValue = PIDType.PDDI;

                                PValue.Text = ((PDDIPIDConstants)constants).P.ToStringFull();
                                DValue.Text = ((PDDIPIDConstants)constants).D.ToStringFull();
                                IValue.Text = ((PDDIPIDConstants)constants).V.ToStringFull();

                                ILabel.Text = "V";
                            });
                        }
                        else
                        {
                            await Dispatcher.InvokeAsync(() =>
                            {
                                PIDTypes.SelectedValue = PIDType.PD_PDF;

                                PValue.Text = setting.P.ToStringFull();
                                DValue.Text = setting.D.ToStringFull();
                                IValue.Text = setting.I.ToStringFull();

                                ILabel.Text = "I";
                            });
                        }

                    });


                    await TryLogError(async () => await ReadAutoTare(device));

                    await TryLogError(async () => await ReadTotalizer(device));

                    await TryLogError(async () =>
                    {
                        if (device.IsGasDevice(out var gasDevice))
                        {
                            var compTable = await gasDevice.AsCommandable().COMPOSER.ReadTable.Results;
                            await Dispatcher.InvokeAsync(() => ComposerTab.Visibility = compTable.Any() ? Visibility.Visible : Visibility.Hidden);
                            await Dispatcher.InvokeAsync(() => NoMixturesPanel.Visibility = compTable.Any() ? Visibility.Hidden : Visibility.Visible);
                        }
                    });

                    await TryLogError(async () =>
                    {
                        Named<SaveFeatureCapabilities> source, gas;
                        // Saving to permanent memory is shown only for firmware 7.6.0 and later.
                        // Below that, the panel is collapsed.
                        if (version.AtLeast(7, 6, 0))
                        {
                            source = await device.Control.PresetSource.Save.Read.ResultOrRun();
                            gas = await device.Gas.GasEeprom.Save.Read.ResultOrRun();
                            await Dispatcher.InvokeAsync(() =>
                            {
                                // A toggle is checked unless its capability is cleared, unreadable
                                // or not saveable. It can be changed only when readable with
                                // defaults.
                                SaveSetpointEEPROM.SetValue(source.Value != SaveFeatureCapabilities.ReadableButCleared && source.Value != SaveFeatureCapabilities.NotReadable && source.Value != SaveFeatureCapabilities.NotSaveable);
                                SaveSetpointEEPROM.IsEnabled = source.Value == SaveFeatureCapabilities.ReadableWithDefaults;
                                SaveGasEEPROM.SetValue(gas.Value != SaveFeatureCapabilities.ReadableButCleared && gas.Value != SaveFeatureCapabilities.NotReadable && gas.Value != SaveFeatureCapabilities.NotSaveable);
                                SaveGasEEPROM.IsEnabled = gas.Value == SaveFeatureCapabilities.ReadableWithDefaults;
                                // The panel is hidden when both features are unreadable, or when
                                // both are not saveable.
                                EEPROMPanel.Visibility = (gas.Value == SaveFeatureCapabilities.NotReadable && source.Value == SaveFeatureCapabilities.NotReadable) || (gas.Value == SaveFeatureCapabilities.NotSaveable && source.Value == SaveFeatureCapabilities.NotSaveable) ? Visibility.Collapsed : Visibility.Visible;
                            });
                        }
                        else
                        {
                            await Dispatcher.InvokeAsync(() => EEPROMPanel.Visibility = Visibility.Collapsed);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // A "Value cannot be null" failure is reported as "not connected", and the
                    // not-connected panel is shown.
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
                    await Dispatcher.InvokeAsync(() =>
                    {
                        Mouse.OverrideCursor = null;
                        SettingsPresenter.IsEnabled = true;
                    });

                    if (errors.Any())
                    {
                        manager.MessageManager.ShowOK(new AggregateException(errors).CombinedMessage("One or more device settings failed to load.") + Environment.NewLine + "Check the connection to the device.");
                    }
                }
            });
        }

        /// <summary>
        /// A valid mix has 2 to 5 gases whose percentages total exactly 100. The check is an exact
        /// double comparison, so for example 33.3 + 33.3 + 33.4 has to sum to 100 precisely.
        /// </summary>
        private void CheckComposerAddMixtureValid()
        {
            string error = "";

            if (NewMixtureGases.Count < 2)
                error = "Mixture must contain at least two gases";

            else if (NewMixtureGases.Count > 5)

                error = "Maximum of 5 gases per mixture";
            else if (NewMixtureGases.Select(z => z.Gas).OfType<ComposedGas>().Sum(z => z.Percent) != 100d)
                error = "Sum of gases in mix must be exactly 100%";

            NewMixInvalidText.Text = error;
            BalancePercentButton.Visibility = NewMixtureGases.Count >= 1 ? Visibility.Visible : Visibility.Hidden;
            AddBlendTextPanel.Visibility = String.IsNullOrEmpty(error) ? Visibility.Visible : Visibility.Hidden;
            NewMixInvalidText.Visibility = !String.IsNullOrEmpty(error) && NewMixtureGases.Count >= 1 ? Visibility.Visible : Visibility.Hidden;
            // A gas can be added only when one is selected and it is not already in the mix. This
            // blocks duplicates.
            ComposerAddGasButton.IsEnabled = ComposerAddBlendGasSelect.SelectedItem != null && NewMixtureGases.All(z => z.Gas.ID != ((Named<Cyvira.Core.Data.Gas>)ComposerAddBlendGasSelect.SelectedItem).Value.ID);
        }

        private async Task UpdateSetpointRamp(Device device)
        {
            var version = (await device.ManufactureInfo.Read.ResultOrRun()).Version;
            // The ramp rate exists only on firmware 7.11.0 and later. On older firmware the panel
            // stays hidden. A missing value shows as "0", and a missing unit shows as blank.
            if(version.AtLeast(7,11,0)) {
                var (rampRate, units) = await device.Control.ReadSetpointMaxRampRate.Run();
                await Dispatcher.InvokeAsync(() =>
                {
                    SetpointRampRatePanel.Visibility = Visibility.Visible;
                    if (rampRate.Value.HasValue(out var value))
                        SetpointRampRateTB.Text = value.ToStringFull(0);
                    else SetpointRampRateTB.Text = "0";
                    if (rampRate.Info.Unit.HasValue(out var u))
                        SetpointRampFlowUnit.Text = u.Name;
                    else SetpointRampFlowUnit.Text = "";
                    SetpointRampTimeUnit.SelectedItem = setpointRampTimeUnits.FirstOrDefault(x => x.Value.ID == units.ID);
                });
            }
        }

    }
}
