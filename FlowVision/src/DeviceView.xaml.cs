/*
 * Binds one device to its pane. Connect runs once on the UI thread and wires the buttons and text
 * boxes to device commands through SafeExecute. It also subscribes to the device's read results so
 * each new result updates its controls. Refresh runs the reads that are not polled; their values
 * reach the pane through those subscriptions, not through its return. EditingSetpoint and
 * ShowingGas stop incoming readings from replacing typed text and stop code-driven gas selection
 * from being written back. Close cancels Refresh steps not yet started and signals Closed.
 */
using System;
using System.Collections.Generic;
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
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;
using FlowVision.Views.Dialogs;
using Telerik.Windows.Controls;
using static FlowVision.Views.BASISDeviceView;

namespace FlowVision.Views
{
    /// <summary>
    /// Pane of a Cyvira device: live data frame readings, setpoint, gas, tare, totalizer and valve.
    /// </summary>
    public partial class DeviceView : UserControl, IDuplicate, IClose
    {
        /// <summary>
        /// Kept so name changes can retitle the pane; null until Connect.
        /// </summary>
        RadPane Pane;

        /// <summary>
        /// None until Connect; Refresh does nothing while it is None.
        /// </summary>
        readonly Locked<Option<Unique<Device>>> _Device = LockedUtil.Locked(Option<Unique<Device>>.None);
        public Option<Unique<Device>> Device => _Device.Value;

        /// <summary>
        /// Set by the first Connect; a second call throws instead of wiring every handler twice.
        /// </summary>
        bool Connected;
        /// <summary>
        /// True while the setpoint box has focus and 250 ms after, so setpoint readings leave typed
        /// text alone.
        /// </summary>
        bool EditingSetpoint;
        /// <summary>
        /// True while code sets the gas selector, so SelectionChanged does not write that gas to
        /// the device.
        /// </summary>
        bool ShowingGas;

        /// <summary>
        /// Cancelled by Close; Refresh checks it before each step, so steps not yet started are
        /// skipped but a running one finishes.
        /// </summary>
        readonly CancellationTokenSource CancelSource = new CancellationTokenSource();

        public DeviceView()
        {
            InitializeComponent();
        }

        public void Connect(AppManagerFV manager, RadPane pane, Unique<Device> unique)
        {
            // Throws off the UI thread; the flags and controls below are only touched from that
            // thread.
            Dispatcher.VerifyAccess();

            if (Connected)
            {
                throw new InvalidOperationException("UI already connected.");
            }
            Connected = true;
            Pane = pane;

            _Device.Value = unique;
            var device = unique.Value;

            DeviceName.SetResourceReference(TextBlock.ForegroundProperty, "CyviraText");
            // The second lambda matches an open dialog to this same device.
            EditDevice.Click += (sender, e) => WPFUtil.ShowUniqueChildWindow<DeviceAdvancedDialogNew>(x => x.Connect(manager, unique), x => x.Device.HasValue(out var u) && u == unique);
            DuplicateDevice.Click += (sender, e) => _OnDuplicate.OnNext(Unit.Default);
            OptimizeDevice.Click += (sender, e) => WPFUtil.ShowUniqueChildWindow<ControlOptimizationDialog>(x => x.Connect(manager, unique));
            // A user refresh reports errors; the refresh at the end of Connect stays silent.
            RefreshDevice.ClickWait(() => Refresh(true));
            Tare.ClickWait(() => SafeExecute("Failed to tare.", device.Tare.All));
            ResetTotalizer.ClickWait(() => SafeExecute("Failed to reset totalizer.", device.Totalizer.Reset));

            // Open sends a drive of 100 and close sends 0, both with the flag true; hold and
            // cancel use the overload that takes only a flag.
            ValveControlButtonOpen.Click += async (sender, e) => await SafeExecute("Failed to open valve.", () => device.Control.SetValveDriveSetpoint(100, true));
            ValveControlButtonClose.Click += async (sender, e) => await SafeExecute("Failed to close valve.", () => device.Control.SetValveDriveSetpoint(0, true));
            ValveControlButtonHold.Click += async (sender, e) => await SafeExecute("Failed to hold valve.", () => device.Control.SetValveDriveSetpoint(true));
            ValveControlButtonCancelClear.Click += async (sender, e) => await SafeExecute("Failed to cancel valve override.", () => device.Control.SetValveDriveSetpoint(false));
            ApplyValveDrive.ClickWait(async () =>
            {
                // Text that is not a number is ignored without a message.
                if (ValveDriveSetpoint.Text.ParseDouble().HasValue(out var drive))
                {
                    await SafeExecute("Failed to set valve drive.", () => device.Control.SetValveDriveSetpoint(drive, true));
                }
            });

            // Shared by Apply, Zero and Enter; text that does not parse sends nothing.
            async Task WriteSetpoint(string text)
            {
                if (text.ParseDouble().HasValue(out var setpoint))
                {
                    await SafeExecute("Failed to apply setpoint.", () => device.Control.WriteReadSetpoint(setpoint));
                }
            }
            ApplySetpoint.ClickWait(() => WriteSetpoint(Setpoint.Text), TimeSpan.FromMilliseconds(250));
            ZeroSetpoint.ClickWait(() => WriteSetpoint("0"), TimeSpan.FromMilliseconds(250));
            Setpoint.GotKeyboardFocus += (sender, e) => EditingSetpoint = true;
            Setpoint.LostKeyboardFocus += async (sender, e) =>
            {
                // Lets a click on Apply read the typed text before a new reading replaces it.
                await Task.Delay(250);
                EditingSetpoint = false;
            };
            Setpoint.KeyDown += async (sender, e) =>
            {
                // Any key shows Apply; the setpoint handler hides it again once it writes a fresh
                // reading.
                ApplySetpoint.Visibility = Visibility.Visible;
                if (e.Key == Key.Enter)
                {
                    await WriteSetpoint(Setpoint.Text);
                }
            };

            TotalizerBatchApply.ClickWait(async () =>
            {
                if (!TotalizerBatch.Text.ParseDouble().HasValue(out var batch))
                {
                    manager.MessageManager.ShowOK("Totalizer Batch value must be a valid floating-point number.", "Message");
                    return;
                }
                await SafeExecute("Failed to write totalizer batch.", () => device.Control.WriteReadTotalizerBatch(batch));
            });

            GasSelector.DisplayMemberPath = "Name";
            GasSelector.SelectedValuePath = "ID";
            // Shows the device's gas without writing it back.
            void ShowGas()
            {
                ShowingGas = true;
                // With no current gas the selection becomes null and the selector shows nothing.
                GasSelector.SelectedValue = device.Gas.ReadCurrent.Result.Map(x => (object)x.ID).Or(() => null);
                ShowingGas = false;
            }
            device.Gas.ReadTable.Results.ObserveOnWPF().Subscribe(x =>
            {
                // Set before the items change, because swapping ItemsSource can raise
                // SelectionChanged; ShowGas clears the flag when it is done.
                ShowingGas = true;
                GasSelector.ItemsSource = x;
                ShowGas();
            }).DisposeOnClose(this);
            device.Gas.ReadCurrent.Results.ObserveOnWPF().Subscribe(_ => ShowGas()).DisposeOnClose(this);
            GasSelector.SelectionChanged += async (sender, e) =>
            {
                // A null selection or a non-Gas item writes nothing.
                if (!ShowingGas && GasSelector.SelectedItem is Gas gas)
                {
                    await SafeExecute("Failed to set gas.", () => device.Gas.WriteCurrent(gas));
                }
            };

            device.DataFrame.Read.Results.ObserveOnWPF().Subscribe(frame =>
            {
                // One line per value, as "statistic: value unit"; with no unit the line ends in a
                // space.
                Readings.ItemsSource = frame.Data.Select(x => $"{x.Info.Statistic.Name}: {x.Original} {(x.Info.Unit.HasValue(out var unit) ? unit.DisplayName : "")}").ToList();
            }).DisposeOnClose(this);

            device.Control.ReadSetpoint.Results.ObserveOnWPF().Subscribe(x =>
            {
                // A meter fails the setpoint read, so the controls stay hidden.
                ControllerPanel.Visibility = Visibility.Visible;
                SetpointUnit.Text = x.Info.Unit.HasValue(out var unit) ? unit.DisplayName : "";
                // While the user edits, only the unit is updated. Otherwise Zero shows only for a
                // nonzero setpoint, and Apply hides because the box now holds the device's value.
                if (!EditingSetpoint && x.Value.HasValue(out var setpoint))
                {
                    Setpoint.Text = setpoint.ToStringFull();
                    ZeroSetpoint.Visibility = setpoint == 0 ? Visibility.Collapsed : Visibility.Visible;
                    ApplySetpoint.Visibility = Visibility.Collapsed;
                }
            }).DisposeOnClose(this);

            device.Control.IsValveOverrideHold.Results.ObserveOnWPF().Subscribe(hold =>
            {
                // In valve hold the drive entry replaces the setpoint entry.
                ValveDriveSetpointPanel.Visibility = hold ? Visibility.Visible : Visibility.Collapsed;
                SetpointPanel.Visibility = hold ? Visibility.Collapsed : Visibility.Visible;
            }).DisposeOnClose(this);

            device.Control.ReadTotalizerBatch.Results.ObserveOnWPF().Subscribe(x =>
            {
                // Shown only after a batch result arrives, which Refresh reads only for devices
                // that report a batch.
                TotalizerBatchPanel.Visibility = Visibility.Visible;
                TotalizerBatch.Text = x.Value.HasValue(out var batch) ? batch.ToStringFull() : "";
                TotalizerBatchUnit.Text = x.Info.Unit.HasValue(out var unit) ? unit.DisplayName : "";
            }).DisposeOnClose(this);

            device.ManufactureInfo.Read.Results.ObserveOnWPF().Subscribe(x =>
            {
                Model.Text = x.Model;
                Serial.Text = x.Serial.ToString();
                Version.Text = x.Version.Original;
            }).DisposeOnClose(this);

            // Looked up once; if a resource is missing, `as` yields null.
            var successBrush = App.Current.TryFindResource("CyviraSuccess") as Brush;
            var errorBrush = App.Current.TryFindResource("CyviraError") as Brush;
            device.PollingStatus.ObserveOnWPF().Subscribe(status =>
            {
                // Any status other than DevicePollingError shows as success.
                StatusLight.Background = status is DevicePollingError ? errorBrush : successBrush;
            }).DisposeOnClose(this);

            device.NameChanges.ObserveOnWPF().Subscribe(x =>
            {
                if (Pane != null)
                {
                    Pane.Header = device.NameOrDefault;
                }
                DeviceName.Text = device.NameOrDefault;
            }).DisposeOnClose(this);

            // Not awaited: Connect returns before the first reads finish.
            Refresh(false);
        }

        /// <summary>
        /// Reads what the pane shows besides the polled data frame; errors are shown only when asked.
        /// </summary>
        public async Task Refresh(bool showErrors)
        {
            if (!Device.HasValue(out var unique))
            {
                return;
            }
            var device = unique.Value;
            var errors = new List<Exception>();
            // Collects exceptions so one failing read does not stop the others. Each body runs on
            // the thread pool, and Task.Run also awaits the task the body returns.
            async Task Try(Func<Task> body)
            {
                try
                {
                    if (!CancelSource.IsCancellationRequested)
                    {
                        await Task.Run(body);
                    }
                }
                catch (Exception e)
                {
                    errors.Add(e);
                }
            }

            // The steps run in order, one at a time, and Loading stays visible for all of them.
            Loading.Visibility = Visibility.Visible;
            await Try(() => device.ManufactureInfo.Read.Run());
            await Try(() => device.Gas.ReadTable.Run());
            await Try(() => device.Gas.ReadCurrent.Run());
            await Try(() => device.Control.ReadSetpoint.Run());
            await Try(() => device.Control.IsValveOverrideHold.Run());
            await Try(async () =>
            {
                if (await device.Control.HasTotalizerBatch.Run())
                {
                    await device.Control.ReadTotalizerBatch.Run();
                }
            });
            // Try catches every failure, so Loading is hidden even when reads failed.
            Loading.Visibility = Visibility.Collapsed;

            if (showErrors && errors.Any())
            {
                // All failures are joined into one message, shown only when showErrors is true.
                App.MessageManager.ShowOK(new AggregateException(errors).CombinedMessage("Failed to refresh all device settings.") + Environment.NewLine + "Check the connection to the device.", "Message");
            }
        }

        /// <summary>
        /// Raised by the DuplicateDevice button.
        /// </summary>
        readonly Subject<Unit> _OnDuplicate = new Subject<Unit>();
        public IObservable<Unit> OnDuplicate => _OnDuplicate.AsObservable();

        readonly Subject<Unit> _Closed = new Subject<Unit>();
        public IObservable<Unit> Closed => _Closed.AsObservable();

        public Locked<bool> ForceClose { get; } = LockedUtil.Locked(false);

        public bool Close()
        {
            // Cancels first, so no new Refresh step starts after Closed is signalled.
            CancelSource.Cancel();
            _Closed.OnNext(Unit.Default);
            return true;
        }
    }
}
