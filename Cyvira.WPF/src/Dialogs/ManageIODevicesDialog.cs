/*
 * Lets the user add, edit and delete the IO device entries held by the app's IO device manager,
 * tying each entry to a detected hardware device by serial number. Connect must be called once, on
 * the UI thread. It starts a detection loop that runs once a second, and two subscriptions that
 * refresh the stored-device and detected-device lists until the window closes; it also wires every
 * button. The form keeps its state in the controls and in two parallel per-channel lists,
 * CurrentConfigs and CurrentFourTwentyFlags, which Clear empties to return to add mode. On Add or
 * Save, SetupFourTwentyFlags makes the derived custom numeric values match the flags.
 */
using Cyvira.Core;
using Cyvira.Core.IO;
using Cyvira.Core.Services;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Cyvira.WPF.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ManageIODevicesDialog.xaml
    /// </summary>
    public partial class ManageIODevicesDialog : Window
    {
        public ManageIODevicesDialog() =>
            InitializeComponent();

        /// <summary>
        /// Set on the first Connect and never reset, so a second Connect on the same window always
        /// throws.
        /// </summary>
        private bool Connected;
        private readonly System.Collections.ObjectModel.ObservableCollection<Named<Unique<IODevice>>> IODeviceItems =
            new System.Collections.ObjectModel.ObservableCollection<Named<Unique<IODevice>>>();
        /// <summary>
        /// Parallel to CurrentFourTwentyFlags by index: entry i of each belongs to analog channel i
        /// + 1.
        /// </summary>
        private ImmutableList<AnalogConfig> CurrentConfigs = ImmutableList<AnalogConfig>.Empty;
        private ImmutableList<bool> CurrentFourTwentyFlags = ImmutableList<bool>.Empty;
        public void Connect(AppManagerWPF manager)
        {
            // Throws unless called on this window's dispatcher thread; the handlers below read and
            // write the controls and these fields without further checks.
            this.Dispatcher.VerifyAccess();
            if (Connected) { throw new InvalidOperationException("UI already connected."); }
            Connected = true;

            // Polls for attached hardware every second while the window is open.
            var detector = new Looper(async _ =>
            {
                await IODevice.DetectDevices.Run(3);
            }, TimeSpan.FromSeconds(1));
            detector.Start();
            // Stops the detection loop when the window closes, so polling does not outlive the
            // dialog.
            Closed += async (sender, e) => await detector.Stop();

            // The form starts in add mode. Delete and Cancel only matter once a stored device is
            // selected, and the analog button stays hidden until an analog-capable type is chosen.
            this.Delete.Visibility = Visibility.Hidden;
            this.Cancel.Visibility = Visibility.Hidden;
            this.AnalogConfig.Visibility = Visibility.Hidden;

            IODevices.ItemsSource = IODeviceItems;

            // Initial fill. After this, only the IODevicesChanges subscription below repopulates
            // the list.
            IODeviceItems.Populate(
                manager.IODeviceManager.Items.Select(x =>
                    x.Named(x.Value.Name)));

            IODevice.DetectDevices.Results
                .ObserveOnWPF()
                .Subscribe(devices =>
                {
                    // Each detection result replaces the detected-device items. Each label joins
                    // name and serial, for example "Box (SN: 42)".
                    WPFUtil.SetItemsSource(this.IODeviceInfo, devices.Select(x => x.Named($"{x.Name} (SN: {x.SerialNumber})")));
                })
                .DisposeOnWindowClose(this);

            WPFUtil.SetItemsSource(IODeviceType, new[]
            {
                IOType.DigitalOnly.Named("Digital Only"),
                IOType.AnalogOnly.Named("Analog Only"),
                IOType.Both.Named("Both")
            });

            IODeviceType.SelectionChanged += (sender, e) =>
            {
                // Also fires when code sets the type, as the device selection handler and Clear
                // do, so the analog button follows those changes too.
                AnalogConfig.Visibility =
                    IODeviceType.SelectedValue is IOType a && a.HasAnalog() ?
                    Visibility.Visible : Visibility.Hidden;
            };

            IODevices.SelectionChanged += (sender, e) =>
            {
                if (IODevices.SelectedItem is Named<Unique<IODevice>> selected)
                {
                    // If Info() throws, Option.Try yields nothing and the detected-device
                    // selection is left as it was, while the rest of the form is still filled.
                    Option.Try(() => selected.Value.Value.Info())
                        .IfSome(x =>
                        {
                            IODeviceInfo.SelectedValue = x;
                        });

                    // The configs are loaded from the device, and each flag from whether the
                    // channel's derived reading exists.
                    CurrentConfigs = selected.Value.Value.AnalogConfig;
                    // FourTwentyName takes one-based channel numbers, so list index 0 looks up
                    // channel 1.
                    CurrentFourTwentyFlags = CurrentConfigs
                        .Select((c, i) => manager.CustomValueManager.CustomNumericValues
                            .TryFind(x => x.Value.Name == AnalogIOConfigDialog.FourTwentyName(selected.Value.Value, i + 1))
                            .HasValue(out var _))
                        .ToImmutableList();
                    IODeviceName.Text = selected.Value.Value.Name;
                    IODeviceType.SelectedValue = selected.Value.Value.IOType;
                    Delete.Visibility = Visibility.Visible;
                    Cancel.Visibility = Visibility.Visible;
                    AddSave.Content = "Save";
                }
                else
                {
                    // Any loss of selection, including Cancel or the reset after a successful
                    // Save, returns the form to add mode.
                    this.Clear();
                }
            };

            manager.IODeviceManager.IODevicesChanges
                .ObserveOnWPF()
                .Subscribe(ioDevices =>
                {
                    // Update IODeviceItems when IODevice list changes.
                    IODeviceItems.Populate(
                        ioDevices.Select(x =>
                            x.Named(x.Value.Name)));
                })
                .DisposeOnWindowClose(this);

            Delete.ClickWait(async () =>
            {
                try
                {
                    if (!(this.IODevices.SelectedItem is Named<Unique<IODevice>> selected))
                    {
                        manager.MessageManager.ShowOK(
                            "Must select IO Device.",
                            "Message");
                        return;
                    }

                    if (!manager.MessageManager.ShowYesNo(
                        "Delete the selected IO Device?",
                        "Confirm").Yes)
                    {
                        return;
                    }

                    // This handler does not edit the list directly; it changes only through
                    // IODevicesChanges.
                    await manager.IODeviceManager.Remove(selected.Value.ID);
                }
                catch (Exception e)
                {
                    // Any failure, including one from Remove, is shown to the user rather than
                    // propagated.
                    manager.MessageManager.ShowOK(
                        e.CombinedMessage("Failed to delete IO Device."),
                        "Message");
                }
            });

            Cancel.Click += (sender, e) =>
            {
                IODevices.SelectedItem = null;
                this.Clear();
            };

            AddSave.ClickWait(async () =>
            {
                // Stays true until an existing device is being edited, so failures before that
                // point are reported as "add".
                bool adding = true;

                try
                {
                    if (!(this.IODeviceInfo.SelectedValue is IODeviceInfo info))
                    {
                        manager.MessageManager.ShowOK(
                            "Must select Detected Device.",
                            "Message");
                        return;
                    }

                    string name = this.IODeviceName.Text;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        // A blank name falls back to the detected label, for example name "Box"
                        // and serial "42" give "Box (SN: 42)".
                        name = $"{info.Name} (SN: {info.SerialNumber})";
                    }

                    // The empty branch only binds ioType for the steps below.
                    if (this.IODeviceType.SelectedValue is IOType ioType)
                    {

                    }
                    else
                    {
                        manager.MessageManager.ShowOK(
                            "Must select IO Type.",
                            "Message");
                        return;
                    }

                    if (ioType.HasAnalog())
                    {
                        // Both lists must hold exactly 16 entries, one per analog channel, which
                        // only a completed Analog Config dialog provides. Clear empties the
                        // configs and the flags, so after Clear this check fails.
                        if ((
                            this.CurrentConfigs.Count != IODevice.MAX_AI ||
                            this.CurrentFourTwentyFlags.Count != IODevice.MAX_AI))
                        {
                            manager.MessageManager.ShowOK(
                                "Must specify Analog Config.",
                                "Message");
                            return;
                        }
                    }

                    // The device being edited is left out of the comparison, so saving it with its
                    // own serial number is not reported as a duplicate.
                    var otherIODevices = manager.IODeviceManager.Items;

                    var selected = this.IODevices.SelectedItem as Named<Unique<IODevice>>;
                    if (selected != null)
                    {
                        otherIODevices = otherIODevices.Remove(selected.Value);
                    }

                    if (otherIODevices.TryFind(x => info.SerialNumber == x.Value.SerialNumber).HasValue(out var _))
                    {
                        manager.MessageManager.ShowOK(
                            "Device with that serial number already exists.",
                            "Message");
                        return;
                    }

                    if (selected != null)
                    {
                        var ioDevice = selected.Value.Value;

                        adding = false;

                        // The edit path changes the stored instance in place. Unlike the add path,
                        // it stores CurrentConfigs whatever the IO type.
                        ioDevice.SerialNumber = info.SerialNumber;
                        ioDevice.Name = name;
                        ioDevice.IOType = ioType;
                        ioDevice.AnalogConfig = this.CurrentConfigs;

                        // It's ok for this to be async, because it won't remove
                        // after an add.
                        await SetupFourTwentyFlags(manager, ioDevice, selected.Value.ID);
                    }
                    else
                    {
                        var ioDevice = new IODevice(
                            info.SerialNumber,
                            name,
                            ioType,
                            ioType.HasAnalog() ? this.CurrentConfigs : ImmutableList<AnalogConfig>.Empty);

                        var added = await manager.IODeviceManager.Add(ioDevice);

                        // Uses the ID from the object returned by Add, not anything held by the
                        // local ioDevice.
                        await SetupFourTwentyFlags(manager, ioDevice, added.ID);
                    }

                    // Clearing the selection fires SelectionChanged, which calls Clear. The
                    // explicit Clear here also resets the form when nothing was selected, as after
                    // an add.
                    this.IODevices.SelectedItem = null;
                    this.Clear();
                }
                catch (Exception e)
                {
                    // The verb follows how far the handler got: "save" only once an existing
                    // device was being edited.
                    manager.MessageManager.ShowOK(
                        e.CombinedMessage($"Failed to {(adding ? "add" : "save")} IO Device."),
                        "Message");
                }
            });

            AnalogConfig.Click += (sender, e) =>
            {
                WPFUtil.ShowUniqueChildWindow<AnalogIOConfigDialog>(x =>
                {
                    // FirstAsync takes only the first result and then completes, so this
                    // subscription handles a single answer.
                    x.Result.FirstAsync()
                        .ObserveOnWPF()
                        .Subscribe(result =>
                        {
                            // When the result is empty, the current lists are kept unchanged; the
                            // child window is closed in either case.
                            result.IfSome(configs =>
                            {
                                this.CurrentConfigs = configs.Select(x => x.AnalogConfig).ToImmutableList();
                                this.CurrentFourTwentyFlags = configs.Select(x => x.FourTwenty).ToImmutableList();

                                // When editing, the configs and the flags are applied to the
                                // device only on Save.
                            });

                            x.Close();
                        });

                    // The selected stored device, if any, is passed as Some; with nothing selected
                    // the child dialog gets None.
                    x.Connect(
                        manager,
                        (this.IODevices.SelectedItem is Named<Unique<IODevice>> selected) ?
                            Option.Some(selected.Value.Value) :
                            Option.None<IODevice>());
                });
            };
        }

        /// <summary>
        /// Returns the form to add mode.
        /// </summary>
        private void Clear()
        {
            // Emptying both lists makes the analog check in AddSave fail until a new Analog Config
            // result arrives.
            this.CurrentConfigs = this.CurrentConfigs.Clear();
            this.CurrentFourTwentyFlags = this.CurrentFourTwentyFlags.Clear();
            this.IODeviceInfo.SelectedItem = null;
            this.IODeviceName.Text = "";
            this.IODeviceType.SelectedItem = null;
            Delete.Visibility = Visibility.Hidden;
            Cancel.Visibility = Visibility.Hidden;
            AddSave.Content = "Add";
        }

        /// <summary>
        /// Makes the derived custom values match CurrentFourTwentyFlags, one channel at a time and
        /// in order, awaiting each change. A true flag adds a value named FourTwentyName(device,
        /// channel), computed as that channel's analog input minus 4, unless one already exists. A
        /// false flag removes an existing one. For example, flags [true, false] with nothing
        /// existing add the value for channel 1 only, and remove channel 2's value if it exists.
        /// </summary>
        private async Task SetupFourTwentyFlags(AppManagerWPF manager, IODevice ioDevice, Guid ioDeviceID)
        {
            foreach (var (flag, index) in this.CurrentFourTwentyFlags.WithIndices())
            {
                // Existing values are matched only by the name FourTwentyName gives for this
                // device and channel.
                var existing = manager.CustomValueManager.CustomNumericValues
                    .TryFind(x => x.Value.Name == AnalogIOConfigDialog.FourTwentyName(ioDevice, index + 1));

                if (flag)
                {
                    if (!existing.HasValue(out var _))
                    {
                        // Kept in a local so the reference's lookup below can resolve the device
                        // by ID when the value is read.
                        var ioDeviceManager = manager.IODeviceManager;

                        await manager.CustomValueManager.Add(
                            new Cyvira.Core.CustomValues.CustomNumericValue(
                                AnalogIOConfigDialog.FourTwentyName(ioDevice, index + 1),
                                new BinaryMathValue(
                                    new AnalogInputValue(
                                        new Core.References.IODeviceReference(
                                            ioDeviceID,
                                            id => ioDeviceManager.Find(id)
                                                .Map(x => x.Value)),
                                        index + 1),
                                    new ConstantNumericValue(4),
                                    BinaryMathOperator.Subtract)));
                    }
                }
                else
                {
                    if (existing.HasValue(out var value))
                    {
                        // Removal is by the found value's ID, so only the one value with the
                        // matching name is removed.
                        await manager.CustomValueManager.Remove(value.ID);
                    }
                }
            }
        }
    }
}
