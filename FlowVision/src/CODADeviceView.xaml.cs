/*
 * Shows one CODA device's live readings and control widgets, and sends user actions from those
 * widgets to the device. Connect runs once on the UI thread. It wires each button to a device
 * command and subscribes to the device's result streams. Those streams then update the controls on
 * the dispatcher, so panels appear only once the matching data arrives. Refresh only triggers a
 * fixed sequence of device reads, and its results reach the screen through those subscriptions.
 * Two locked flags keep refreshes from overlapping, and Close cancels the token that later refresh
 * steps check before running.
 */
using Cyvira.Core.Commands;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Messaging;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;
using FlowVision.Views.Dialogs;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Gas = Cyvira.Core.Data.Gas;

namespace FlowVision.Views
{
    public partial class CODADeviceView : UserControl, IDuplicate, IClose
    {

        /// <summary>
        /// Stays None until Connect stores the device, and Refresh does nothing while it is None.
        /// </summary>
        private readonly Locked<Option<Unique<CODADevice>>> _Device = LockedUtil.Locked(Option<Unique<CODADevice>>.None);
        public Option<Unique<CODADevice>> Device => _Device.Value;

        /// <summary>
        /// True while a Refresh body is running, so a second call only records a request instead of
        /// running in parallel.
        /// </summary>
        private readonly Locked<bool> Refreshing = LockedUtil.Locked(false);
        /// <summary>
        /// Set by a Refresh call that arrived during another one, and read by the running one once
        /// it finishes.
        /// </summary>
        private readonly Locked<bool> RefreshRequest = LockedUtil.Locked(false);
        /// <summary>
        /// Cancelled only by Close; each refresh step checks it and is skipped once it is
        /// cancelled.
        /// </summary>
        private readonly CancellationTokenSource CancelSource = new CancellationTokenSource();

        private readonly Subject<Unit> _OnDuplicate = new Subject<Unit>();
        private readonly Subject<Unit> _Closed = new Subject<Unit>();

        private RadPane Pane;
        /// <summary>
        /// Set in Connect; Refresh requires it together with the device.
        /// </summary>
        private Option<AppManagerFV> Manager;
        /// <summary>
        /// Built in Connect from the standard gas density table, and used to turn the numeric
        /// GasOrFluid reading into a fluid name.
        /// </summary>
        private ImmutableList<Gas> AllGasList;

        /// <summary>
        /// Guards Connect against a second call.
        /// </summary>
        private bool Connected;
        private bool _isAtLeast2216;
        private bool _isDirectDrive;
        /// <summary>
        /// Both setters recompute the power-up button's visibility, so it stays in step whichever
        /// flag changes last. It is shown only for firmware of at least 2.21.6 when the control
        /// point is not valve drive. For example, 2.21.6 with direct drive shows nothing, and the
        /// same version without direct drive shows the button.
        /// </summary>
        private bool IsAtLeast2216
        {
            get => _isAtLeast2216;
            set
            {
                _isAtLeast2216 = value;
                SaveSetpointAsPowerup.Visibility = IsAtLeast2216 && !IsDirectDrive ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        private bool IsDirectDrive
        {
            get => _isDirectDrive;
            set
            {
                _isDirectDrive = value;
                SaveSetpointAsPowerup.Visibility = IsAtLeast2216 && !IsDirectDrive ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public CODADeviceView() => InitializeComponent();

        /// <summary>
        /// Must be called on the dispatcher thread and only once, otherwise it throws. It wires
        /// every control to the given device and then starts an initial, unawaited refresh.
        /// </summary>
        public void Connect(AppManagerFV manager, RadPane pane, Unique<CODADevice> unique)
        {
            Dispatcher.VerifyAccess();
            if (Connected)
            {
                throw new InvalidOperationException("UI already connected.");
            }

            AllGasList = manager.GasDensityTableStandard.Select(x => new Gas(x.ID, x.NameShort)).ToImmutableList();

            Connected = true;
            Manager = manager;
            Pane = pane;

            _Device.Value = unique;
            var device = unique.Value;

            // Optional panels start collapsed, and the subscriptions below reveal each one once
            // its data arrives from the device.
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Top;
            SaveSetpointAsPowerup.Visibility = Visibility.Collapsed;
            ValveControlButton.Visibility = Visibility.Collapsed;
            ValveDriveSetpointPanel.Visibility = Visibility.Collapsed;
            ValveDrivePanel.Visibility = Visibility.Collapsed;
            SelectedFluidPanel.Visibility = Visibility.Collapsed;
            StdVolSTPTempSP.Visibility = Visibility.Collapsed;
            StdVolumetricsPanel.Visibility = Visibility.Collapsed;
            BatchPanel.Visibility = Visibility.Collapsed;
            TotalUnitText.Text = "g";
            TotalizerMeasurementType.Text = "Total Flow";
            TotalUnitStdVolText.Visibility = Visibility.Collapsed;

            DeviceName.SetResourceReference(TextBlock.ForegroundProperty, "CyviraText");

            // The second delegate picks out an advanced dialog that is already bound to this same
            // device.
            EditDevice.Click += (sender, e) => WPFUtil.ShowUniqueChildWindow<CODADeviceAdvancedDialogNew>(x => x.Connect(manager, unique), x => x.Device.HasValue(out var y) && y == unique);
            DuplicateDevice.Click += (sender, e) => _OnDuplicate.OnNext(new Unit());

            // device totalizer
            RefreshDevice.ClickWait(async () => { await device.Refresh(); await Refresh(true, false); });
            // Totalizer buttons call the device directly without the local Try, so a failure here
            // gets no message from this view.
            TotalizerButtonPause.ClickWait(async () => await device.Totalizer.Pause());
            TotalizerButtonResume.ClickWait(async () => await device.Totalizer.Resume());
            TotalizerButtonReset.ClickWait(async () => await device.Totalizer.Reset());
            // Valve override buttons go through the local Try, which reports any failure in a
            // message box.
            ValveControlButtonClose.Click += (async (sender, e) => await Try("Failed to set valve override.", async () => await device.Control.SetValveOverride(CODAValveOverride.Close)));
            ValveControlButtonOpen.Click += (async (sender, e) => await Try("Failed to set valve override.", async () => await device.Control.SetValveOverride(CODAValveOverride.Open)));
            ValveControlButtonHold.Click += (async (sender, e) => await Try("Failed to set valve override.", async () => await device.Control.SetValveOverride(CODAValveOverride.Hold)));
            ValveControlButtonCancelClear.Click += (async (sender, e) => await Try("Failed to set valve override.", async () => await device.Control.SetValveOverride(CODAValveOverride.Cancel)));

            // device tare
            device.Tare.TareRunningChanges.ObserveOnWPF().Subscribe(x =>
            {
                // The flag is true while a tare runs. The button then doubles as the abort control
                // with a progress indicator.
                if (x)
                {
                    Tare.ToolTip = "Click to abort tare operation";
                    TareIcon.Visibility = Visibility.Collapsed;
                    TareInProgressIndicator.Visibility = Visibility.Visible;
                    TareText.Text = "Taring, click to abort";
                }
                else
                {
                    Tare.ToolTip = "Tare device";
                    TareIcon.Visibility = Visibility.Visible;
                    TareInProgressIndicator.Visibility = Visibility.Collapsed;
                    TareText.Text = "Tare";
                }
            });
            // If a tare is running, it is aborted and the button is reset at once. TareRunning is
            // also cleared by hand rather than left to the change stream. Otherwise the user must
            // confirm a warning before a tare starts.
            Tare.Click += async (sender, e) =>
            {
                if (device.Tare.TareRunning)
                {
                    await device.Tare.AbortTare();

                    Tare.ToolTip = "Tare device";
                    TareIcon.Visibility = Visibility.Visible;
                    TareInProgressIndicator.Visibility = Visibility.Collapsed;
                    TareText.Text = "Tare";

                    device.Tare.TareRunning = false;
                    manager.MessageManager.ShowOK("Tare aborted");
                }
                else
                {
                    // The warning can be overridden for the session under the TARE_WARNING key,
                    // and the last delegate supplies the result used in that case.
                    var yesno = manager.MessageManager.ShowSessionOverrideYesNo(
                        "TARE_WARNING",
                        $"Before taring, it is very important to make sure the device is not controlling and that there is zero flow." +
                        Environment.NewLine +
                        $"Tare will take approximately 10 seconds and can be aborted by clicking the Tare button again." +
                        Environment.NewLine +
                        $"Continue and tare the device?",
                        "WARNING",
                        () => new YesNoMessageResult(true, true));
                    if (yesno.Yes)
                    {
                        try
                        {
                            // Checked again after the confirmation, so a tare already running is
                            // not started a second time.
                            if (!device.Tare.TareRunning)
                            {
                                await device.Tare.StartTare();
                            }
                        }
                        catch (Exception ex)
                        {
                            manager.MessageManager.ShowOK(ex.CombinedMessage("Failed to tare."));
                        }
                    }
                }
            };

            // device control setpoint
            Setpoint.KeyDown += async (sender, e) => { ApplySetpoint.Visibility = Visibility.Visible; if (e.Key == Key.Enter) { if (StringUtil.ParseDouble(Setpoint.Text).HasValue(out var setpoint)) { await Try("Failed to apply setpoint.", async () => { var v = await device.Control.ReadType.ResultOrRun(); if (v.HasControl(out var s)) { await device.Control.WriteReadSetpoint(new Reading(s.ID, (float)setpoint)); } }); } } };
            // Typing in the batch box shows the Apply button. Enter parses the text and writes the
            // batch size, the same way the setpoint box does. Text that does not parse is ignored.
            BatchSize.KeyDown += async (sender, e) => { ApplyBatch.Visibility = Visibility.Visible; if (e.Key == Key.Enter) { if (StringUtil.ParseDouble(BatchSize.Text).HasValue(out var batch)) { await Try("Failed to apply batch size.", async () => { await device.Totalizer.SetBatchSize((float)batch); }); } } };
            ApplyBatch.ClickWait(async () => { if (StringUtil.ParseDouble(BatchSize.Text).HasValue(out var batch)) { await Try("Failed to apply batch size.", async () => { await device.Totalizer.SetBatchSize((float)batch); }); } }, TimeSpan.FromMilliseconds(250));
            ZeroBatch.ClickWait(async () => await Try("Failed to zero batch size.", async () => await device.Totalizer.SetBatchSize(0)), TimeSpan.FromMilliseconds(250));
            // Reads the control type fresh with Run, while the Enter path uses ResultOrRun. The
            // setpoint is then written under the control point's statistic ID, and nothing is
            // written when the device reports no control point.
            ApplySetpoint.ClickWait(async () => { if (StringUtil.ParseDouble(Setpoint.Text).HasValue(out var setpoint)) { await Try("Failed to apply setpoint.", async () => { var v = await device.Control.ReadType.Run(3); if (v.HasControl(out var s)) { await device.Control.WriteReadSetpoint(new Reading(s.ID, (float)setpoint)); } }); } }, TimeSpan.FromMilliseconds(250));
            // Uses a plain Click handler, unlike the other apply buttons, which use ClickWait.
            ApplyValveDrive.Click += async (sender, e) => { if (StringUtil.ParseDouble(ValveDriveSetpoint.Text).HasValue(out var drive)) { await Try("Failed to set direct valve drive.", async () => await device.Control.SetValveDirectDrive(drive)); } };
            ZeroSetpoint.ClickWait(async () => await Try("Failed to zero setpoint.", async () => { var v = await device.Control.ReadType.Run(3); if (v.HasControl(out var s)) { await device.Control.WriteReadSetpoint(new Reading(s.ID, 0)); } }), TimeSpan.FromMilliseconds(250));
            SaveSetpointAsPowerup.ClickWait(async () => await Try("Failed to save power-up setpoint.", async () => await device.Control.SetPowerUpSetpoint()), TimeSpan.FromMilliseconds(250));

            // device direct control
            (device.Control.ReadSetpointSource.Results.ObserveOnWPF()).Subscribe(x =>
            {
                // An analog setpoint source hides the controller panel only when the device is
                // known not to be treated as a controller. An unknown value changes nothing.
                if (x == SetpointSource.Analog)
                {
                    if (device.ConsiderController.HasValue(out var isController) && !isController)
                    {
                        ControllerPanel.Visibility = Visibility.Collapsed;
                    }
                }
            }).DisposeOnClose(this);
            (device.Control.ReadSetpoint.Results.ObserveOnWPF()).Subscribe(x =>
            {
                // Keeps the number of places the user typed. len counts the dot plus its digits,
                // so "12.50" gives 3, and text without a dot gives 0. A missing setpoint shows
                // "0".
                var setpoint = x.Value;
                var len = Setpoint.Text.Contains('.') ? Setpoint.Text.Substring(Setpoint.Text.IndexOf('.')).Length : 0;
                Setpoint.Text = setpoint.HasValue(out var y) ? NumUtil.ToStringPlaces(y, len, false) : "0";
                ZeroSetpoint.Visibility = x.Value == 0 ? Visibility.Collapsed : Visibility.Visible;
                // The box now mirrors the device, so the Apply button is hidden again until the
                // next key press.
                ApplySetpoint.Visibility = Visibility.Collapsed;
            }).DisposeOnClose(this);
            (device.Control.ReadType.Results.ObserveOnWPF()).Subscribe(x =>
            {
                if (x.HasControl(out var controlpoint))
                {
                    // Direct drive means the control point is the valve drive setpoint, and this
                    // feeds the power-up button's visibility.
                    IsDirectDrive = controlpoint.ID == FeatureProperties.Statistics.ID.ValveDriveSetpoint;
                }
            }).DisposeOnClose(this);
            (device.Config.SelectedFluidChanges.ObserveOnWPF()).Subscribe(x =>
            {
                if (x.HasValue(out var fluid))
                {
                    // A null or empty fluid string hides the panel. Otherwise the text is split at
                    // '@': "Air @ 20C" shows "Air" and "@ 20C", and text without '@' leaves the
                    // temperature blank.
                    if (string.IsNullOrEmpty(fluid))
                    {
                        SelectedFluidPanel.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        SelectedFluidPanel.Visibility = Visibility.Visible;
                        var split = fluid.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                        SelectedFluid.Text = split[0].Trim();
                        SelectedFluidTemp.Text = split.Length > 1 ? "@ " + split[1].Trim() : "";
                    }
                }
            }).DisposeOnClose(this);
            (device.Totalizer.ReadBatchSize.Results.ObserveOnWPF()).Subscribe(x =>
            {
                // The batch panel becomes visible only after the device returns a batch size
                // value. A zero value hides the Zero button.
                if (x.Value.HasValueRaw(out var batch))
                {
                    var batchFloat = (float)batch;

                    BatchPanel.Visibility = Visibility.Visible;
                    BatchSize.Text = MeasurementUtils.AsTruncatedString(batchFloat);
                    ZeroBatch.Visibility = batchFloat == 0f ? Visibility.Collapsed : Visibility.Visible;
                    ApplyBatch.Visibility = Visibility.Collapsed;
                }
            }).DisposeOnClose(this);
            (device.Measurement.ReadAll.Results.Throttle(TimeSpan.FromMilliseconds(30)).ObserveOnWPF()).Subscribe(x =>
            {
                // The readings are indexed by position: 0 mass flow, 1 volumetric flow, 2
                // temperature, 3 density, 4 total, 6 totalizer time. Because of the 30 ms
                // throttle, only the last result of a burst is drawn. Each unit and value pair is
                // updated only when both are present.
                if (x[0].Info.Unit.HasValue(out var massUnit) && x[0].Value.HasValueRaw(out _))
                {
                    MassFlowUnitText.Text = massUnit.Name;
                    Mass.Text = x[0].Original;
                }
                if (x[1].Info.Unit.HasValue(out var volUnit) && x[1].Value.HasValueRaw(out _))
                {
                    var orig = x[1].Original;
                    VolFlowUnitText.Text = volUnit.Name;
                    // A string of more than 7 characters that starts with "-999999" is shown as "-
                    // - -". For example, "-999999.0" shows dashes, while a 7-character "-999999"
                    // is shown as it is.
                    VolFlow.Text = orig.Length > 7 ? orig.Substring(0, 7) == "-999999" ? "- - -" : orig : orig;
                }
                if (x[2].Info.Unit.HasValue(out var tempUnit) && x[2].Value.HasValueRaw(out _))
                {
                    TempUnitText.Text = tempUnit.Name;
                    Temp.Text = x[2].Original;
                }
                if (x[4].Info.Unit.HasValue(out var totalUnit) && x[4].Value.HasValueRaw(out _))
                {
                    TotalUnitText.Text = totalUnit.Name;
                    TotalFlowTB.Text = x[4].Original;
                    BatchUnit.Text = totalUnit.Name;
                }
                // Density and totalizer time are written without checking for a value, so they
                // always show the raw original text.
                Density.Text = x[3].Original;
                TotalizerTimeTB.Text = x[6].Original;

                // These statistics are optional and found by ID, so each block below runs only
                // when the device reports that statistic.
                var stdFlow = x.FirstOrDefault(x => x.Info.Statistic.ID == FeatureProperties.Statistics.ID.CODAStdVolFlow);
                var stdTemp = x.FirstOrDefault(x => x.Info.Statistic.ID == FeatureProperties.Statistics.ID.ExtTempVolFlowRef);
                var gas = x.FirstOrDefault(x => x.Info.Statistic.ID == FeatureProperties.Statistics.ID.GasOrFluid);
                var drive = x.FirstOrDefault(x => x.Info.Statistic.ID == FeatureProperties.Statistics.ID.ValveDrive);
                if (stdFlow != null)
                {
                    StdVolumetricsPanel.Visibility = Visibility.Visible;
                    var orig = stdFlow.Original;
                    StdVolFlow.Text = orig.Length > 7 ? orig.Substring(0, 7) == "-999999" ? "- - -" : orig : orig;
                    StdVolFlowUnitText.Text = stdFlow.Info.Unit.HasValue(out var stdUnit) ? stdUnit.Name : "";
                }
                if (stdTemp != null)
                {
                    StdVolSTPTempSP.Visibility = Visibility.Visible;
                    StdVolFlowTemp.Text = stdTemp.Original;
                }
                if (gas != null)
                {
                    // A reading without a value becomes ID 65535, and the name changes only if
                    // AllGasList contains that ID. This can overwrite the fluid name set from
                    // SelectedFluidChanges.
                    var id = gas.Value.HasValueRaw(out var m) ? (int)m : 65535;
                    var gasV = AllGasList.FirstOrDefault(y => y.ID == id);
                    if (gasV != null)
                    {
                        SelectedFluidPanel.Visibility = Visibility.Visible;
                        SelectedFluid.Text = gasV.Name;
                    }
                }
                if (drive != null && drive.Value.HasValueRaw(out var driveValue))
                {
                    // The float is converted through its string form into a double and then shown
                    // with 3 places.
                    var drivependingtemp = double.Parse(((float)driveValue).ToString());
                    ValveDrivePanel.Visibility = Visibility.Visible;
                    ValveDriveValue.Text = NumUtil.ToStringPlaces(drivependingtemp, 3, false);
                }

                // If either the totalizer time or the volumetric flow has no value, it returns
                // early and leaves both panels' visibility as it was.
                if (!x[6].Value.HasValueRaw(out var totalizer) ||
                    !x[1].Value.HasValueRaw(out var value))
                {
                    return;
                }

                var volumetricFlow = (float)value;
                // A volumetric flow of exactly -1 hides the volumetrics panel, and a totalizer
                // time of 0 hides the totalizer panel.
                VolumetricsPanel.Visibility = volumetricFlow == -1 ? Visibility.Collapsed : Visibility.Visible;
                TotalizerPanel.Visibility = (float)totalizer == 0 ? Visibility.Collapsed : Visibility.Visible;
            }).DisposeOnClose(this);
            (device.ManufactureInfo.Read.Results.ObserveOnWPF()).Subscribe(x =>
            {
                Serial.Text = x.Serial.ToString();
                Version.Text = x.Version.Original;
                DeviceTypeText.Text = x.Model.HasValue(out var name) ? name : "Unknown";
                ControllerPanel.Visibility = x.IsController ? Visibility.Visible : Visibility.Collapsed;
                // The firmware version decides both the power-up button (through the setter) and
                // the valve override button. The override button also requires a controller.
                IsAtLeast2216 = x.Version.AtLeast(2, 21, 6);
                ValveControlButton.Visibility = IsAtLeast2216 && x.IsController
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }).DisposeOnClose(this);
            device.Flow.ReadFullScale.Results.ObserveOnWPF().Subscribe(x =>
            {
                // Full scale updates the label, the setpoint unit and the range together, as "0-"
                // plus the value, and only when both unit and value are known.
                if (x.Info.Unit.HasValue(out var unit)
                && x.Value.HasValue(out var value))
                {
                    FullScale.Text = value.ToString() + " " + unit.Name;
                    SetpointUnit.Text = unit.Name;
                    SetpointRange.Text = "0-" + value.ToString();
                }
            }).DisposeOnClose(this);
            (device.Totalizer.ReadType.Results.ObserveOnWPF()).Subscribe(x =>
            {
                // Any type other than Mass or Volume is labelled as standard volumetric and shows
                // the extra std-vol unit text.
                TotalizerMeasurementType.Text = x == TotalizerType.Mass
                    ? "Total Mass Flow"
                    : x == TotalizerType.Volume
                        ? "Total Volumetric Flow"
                        : "Total Std Volumetric Flow";
                TotalUnitStdVolText.Visibility = x == TotalizerType.StandardVolume
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }).DisposeOnClose(this);
            device.NameChanges.ObserveOnWPF().Subscribe(x =>
            {
                // The docking pane's header follows the device name as well as the label.
                Pane?.SetValue(HeaderedContentControl.HeaderProperty, device.NameOrDefault);
                DeviceName.Text = device.NameOrDefault;
            }).DisposeOnClose(this);

            // The brushes are looked up once. "as Brush" yields null if a resource is missing or
            // is not a brush.
            var successBrush = Application.Current.TryFindResource("CyviraSuccess") as Brush;
            var errorBrush = Application.Current.TryFindResource("CyviraError") as Brush;
            device.PollingStatus.ObserveOnWPF().Subscribe(status =>
            {
                StatusLight.Background = status is DevicePollingError ? errorBrush : successBrush;
            }).DisposeOnClose(this);

            // Any device change, after 3 quiet seconds, starts a background refresh that is not
            // awaited and shows no errors. This happens only while the device is connected and
            // polling.
            device.Changes.All().Throttle(TimeSpan.FromSeconds(3)).ObserveOnWPF().Subscribe(_ =>
            {
                if (device.IsConnected && device.IsPolling)
                {
                    Refresh(false, true);
                }
            }).DisposeOnClose(this);

            // Shared by the handlers above. A thrown exception is shown as a message prefixed with
            // the header instead of escaping the event handler.
            async Task Try(string header, Func<Task> body)
            {
                try
                {
                    await body();
                }
                catch (Exception e)
                {
                    App.MessageManager.ShowOK(e.CombinedMessage(header));
                }
            }

            Refresh(false, true);
        }

        /// <summary>
        /// Runs a fixed sequence of reads and lets the subscriptions in Connect render the results.
        /// Errors are collected, not thrown, and are shown only when showErrors is true.
        /// Overlapping calls are merged through Refreshing and RefreshRequest.
        /// </summary>
        public async Task Refresh(bool showErrors, bool skipIfAlreadyActive)
        {
            // Not connected yet.
            if (Device.Map(x => x.Value).HasValue(out var device) && Manager.HasValue(out var manager))
            {
                // A call during an active refresh only records a request and returns at once. It
                // does not wait for that refresh to finish.
                if (Refreshing.Value)
                {
                    RefreshRequest.Value = true;
                    return;
                }
                try
                {
                    Refreshing.Value = true;
                    Loading.Visibility = Visibility.Visible;

                    var errors = new List<Exception>();

                    // Each step runs on the thread pool. A failure is added to errors so later
                    // steps still run, and once Close has cancelled, the remaining steps are
                    // skipped.
                    async Task Try(Func<Task> body)
                    {
                        try
                        {
                            if (CancelSource.IsCancellationRequested)
                            {
                                return;
                            }

                            await Task.Run(body);
                        }
                        catch (Exception e)
                        {
                            errors.Add(e);
                        }
                    }

                    // A device that no longer exists ends the refresh quietly. The finally block
                    // still hides the loading indicator and clears Refreshing.
                    if (!await device.Exists())
                    {
                        // Physically disconnected.
                        return;
                    }

                    // Need to refresh ManufactureInfo to affect device version behavior, so just do it first.
                    await Try(async () =>
                    {
                        // Manufacture info comes first because the firmware version decides
                        // behaviour elsewhere. For firmware 2.21.18 or later on a controller, the
                        // batch size is read again.
                        var info = await device.ManufactureInfo.Read.ResultOrRun(TimeSpan.FromSeconds(5));
                        // This is needed to update the batch size after a power cycle.
                        if (info.Version.AtLeast(2, 21, 18) && info.IsController)
                        {
                            await device.Totalizer.ReadBatchSize.Run();
                        }
                    });

                    await Try(async () => { await device.Control.ReadSetpointSource.ResultOrRun(); });

                    await Try(async () => { await device.Flow.ReadFullScale.ResultOrRun(); });

                    await Try(async () => { await device.Measurement.ReadAll.ResultOrRun(); });

                    await Try(async () => { await device.Totalizer.ReadType.ResultOrRun(); });

                    await Try(async () => { await device.Control.ReadSetpoint.ResultOrRun(); });

                    await Try(async () => { await device.Control.ValveOverride.ResultOrRun(); });

                    // Only the first open advanced dialog is refreshed.
                    if (App.Current.Windows.OfType<CODADeviceAdvancedDialogNew>().FirstOrNone().HasValue(out var advanced))
                    {
                        await advanced.Refresh();
                    }

                    if (showErrors && errors.Any())
                    {
                        // All collected failures are combined into one message with a hint to
                        // check the connection.
                        manager.MessageManager.ShowOK(new AggregateException(errors).CombinedMessage("Failed to refresh all device settings.") + Environment.NewLine + 
                            $"Check the connection to the device.");
                    }
                }
                finally
                {
                    Loading.Visibility = Visibility.Collapsed;
                    Refreshing.Value = false;
                }

                // A pending request is always cleared, but a follow-up refresh runs only when this
                // call had skipIfAlreadyActive false. For example, a Refresh button click made
                // during a background refresh is dropped.
                if (RefreshRequest.Value)
                {
                    RefreshRequest.Value = false;
                    if (!skipIfAlreadyActive)
                    {
                        Refresh(false, true);
                    }
                }
            }
        }

        public IObservable<Unit> OnDuplicate => _OnDuplicate.AsObservable();
        public IObservable<Unit> Closed => _Closed.AsObservable();

        /// <summary>
        /// Not read or set anywhere in this view.
        /// </summary>
        public Locked<bool> ForceClose { get; } = LockedUtil.Locked(false);

        /// <summary>
        /// Cancels any refresh steps still pending, signals Closed, and always reports that the
        /// view may close.
        /// </summary>
        public bool Close()
        {
            CancelSource.Cancel();
            _Closed.OnNext(new Unit());
            return true;
        }
    }
}
