/*
 * Lets the user edit or delete one CODA device. Connect resolves the device, fills the inputs from
 * its settings and wires the Cancel, Delete and Apply buttons. Fill copies the name, connection
 * type, Modbus port and baud rate, device ID and polling rate into the controls, and Refresh
 * reruns it on the dispatcher. Apply checks the inputs and rejects a setup that matches another
 * device. It then writes the values back onto the same device object. Connect must be called once,
 * on the UI thread, after construction.
 */
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace FlowVision.Views.Dialogs
{
    public partial class CODADeviceAdvancedDialogNew : Window
    {
        /// <summary>
        /// Set by the first Connect call; a second call throws, so button handlers are never
        /// attached twice.
        /// </summary>
        private bool Connected;

        public Option<Unique<CODADevice>> Device => _Device.Value;
        /// <summary>
        /// Holds the device being edited. It is None until Connect runs, and until then Refresh
        /// does nothing.
        /// </summary>
        private readonly Locked<Option<Unique<CODADevice>>> _Device = LockedUtil.Locked(Option<Unique<CODADevice>>.None);

        public CODADeviceAdvancedDialogNew()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Looks the ID up in the device manager and, when found, wraps the device in a new Unique
        /// with the same ID before passing it to the other overload. An unknown ID leaves the
        /// dialog unconnected and raises no error. The cast assumes the found device is a
        /// CODADevice.
        /// </summary>
        public void Connect(AppManagerFV manager, Guid id)
        {
            Dispatcher.VerifyAccess();

            var device = manager.DeviceManager.Devices.TryFind(item => item.ID == id);
            if (device.HasValue(out var unique))
            {
                var new_unique = new Unique<CODADevice>(id, (CODADevice)unique.Value);
                Connect(manager, new_unique);
            }
        }

        /// <summary>
        /// Reloads the controls from the device's stored settings.
        /// </summary>
        public Task Refresh()
        {
            // Runs Fill through the dispatcher so callers on any thread can await it.
            return Dispatcher.InvokeAsync(() => { if (Device.HasValue(out var unique)) { Fill(unique.Value); } }).Task;
        }

        private void Fill(CODADevice device)
        {
            // A device without a custom name shows a blank box, and Apply turns a blank box back
            // into no name, so the default name is never saved as a custom one.
            DeviceName.Text = device.HasCustomName ? device.NameOrDefault : "";

            // Selects by the connection's runtime type, which matches the Named<Type> entries set
            // up in Connect.
            ConnectionType.SelectedValue = device.Connection.GetType();

            if (device.Connection is ModbusConnection modbusConnection)
            {
                COMPort.SelectedItem = modbusConnection.COMPort;
                BaudRate.SelectedItem = modbusConnection.BaudRate;
            }

            DeviceID.Text = device.DeviceID.ToString();

            // Shown as whole milliseconds with the fraction dropped, so 250.7 ms displays as
            // "250".
            PollingRate.Text = ((int)device.PollingRate.TotalMilliseconds).ToString();
        }

        public void Connect(AppManagerFV manager, Unique<CODADevice> unique)
        {
            Dispatcher.VerifyAccess();

            if (Connected) { throw new InvalidOperationException("UI already connected."); }
            Connected = true;

            _Device.Value = unique;

            var device = unique.Value;

            // Modbus RTU is the only connection type offered, which is why Apply only handles
            // ModbusConnection.
            ConnectionType.SetItemsSource(new Named<Type>[] {
                typeof(ModbusConnection).Named("Modbus RTU"),
            });

            COMPort.ItemsSource = ModbusConnection.Ports;

            BaudRate.ItemsSource = new int[] { 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600, 1000000, 1500000 };

            Fill(device);

            Cancel.Click += (sender, e) => { Close(); };

            Delete.ClickWait(
                async () =>
                {
                    try
                    {
                        if (!manager.MessageManager.ShowYesNo(
                            "Deleting a Device will remove any windows displaying it " +
                            "and cause any existing Logs, Scripts, or Events that use this Device to " +
                            "produce errors. Continue?", "Confirm").Yes) { return; }
                        // Removal is awaited before closing, so a failure keeps the dialog open
                        // and reports the error.
                        await manager.DeviceManager.Remove(unique.ID);
                        Close();
                        App.Current.MainWindow.Focus();
                    }
                    catch (Exception ex)
                    {
                        manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, $"Failed to delete Device."), "Message");
                    }
                });

            Apply.ClickWait(
                async () =>
                {
                    try
                    {
                        var name = DeviceName.Text;
                        // A name made only of whitespace counts as no name.
                        var nameOption = string.IsNullOrWhiteSpace(name) ? Option<string>.None : name;

                        // Only null text is rejected here; anything else goes on to byte.Parse
                        // below.
                        if (!(DeviceID.Text is { } id))
                        {
                            manager.MessageManager.ShowOK("Must select device ID.", "Message");
                            return;
                        }

                        // "0", "-5" and "abc" are all rejected, while "100" yields 100.
                        if (!StringUtil.ParseInt(PollingRate.Text).HasValue(out var pollingRate) || pollingRate < 1)
                        {
                            manager.MessageManager.ShowOK("Polling rate must be a valid positive integer.", "Message");
                            return;
                        }

                        if (!(ConnectionType.SelectedValue is Type type)) { manager.MessageManager.ShowOK("Must select connection type.", "Message"); return; }
                        if (type == typeof(ModbusConnection))
                        {
                            if (!(COMPort.SelectedItem is string port)) { manager.MessageManager.ShowOK("Must select COM port.", "Message"); return; }
                            if (!(BaudRate.SelectedItem is int baud)) { manager.MessageManager.ShowOK("Must select baud rate.", "Message"); return; }
                            var connection = new ModbusConnection(port, baud);
                            // Another device (not this one) with the same ID and connection
                            // settings blocks the change.
                            if (manager.DeviceManager.FindSimilar(new CODADevice(nameOption, id, connection), x => x.ID != unique.ID).HasValue(out var other))
                            {
                                manager.MessageManager.ShowOK($"Device with same configuration ({other.Value.NameOrDefault}) already exists.", "Message");
                                return;
                            }
                            // The fields are set on the device object itself, so the change
                            // reaches everything holding that object without replacing it in the
                            // manager.
                            device.Name = nameOption;
                            device.DeviceID = id;
                            // Text that is not a number, or a number outside 0–255, makes
                            // byte.Parse throw, and the catch below reports it as a failed apply.
                            device.AddressFromID = byte.Parse(id);
                            // The old connection is closed before it is replaced. FindSimilar then
                            // reuses an existing connection with the same port and baud rate if
                            // there is one, so devices on one port share it; otherwise the new
                            // connection is used.
                            await device.Connection.Close();
                            device.Connection = manager.DeviceManager.FindSimilar<ModbusConnection>(connection).Or(() => connection);
                            // "250" becomes a 250 ms polling interval.
                            device.PollingRate = TimeSpan.FromMilliseconds((double)pollingRate);
                        }

                        Close();
                    }
                    catch (Exception ex)
                    {
                        manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, $"Failed to apply changes."), "Message");
                    }
                });
        }
    }
}
