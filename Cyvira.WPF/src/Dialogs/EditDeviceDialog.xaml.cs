/*
 * Edits one existing device. Connect fills the form controls from the device and wires the Cancel,
 * Delete and Apply buttons, so it is called on the UI thread after construction, and a second call
 * throws. The device handle is kept in a locked optional field and exposed through Device. Delete
 * asks for confirmation, removes the device by ID through the device manager and closes. Apply
 * checks the form, rejects a configuration that matches another device, writes the new values into
 * the device, refreshes it and closes, showing any thrown error in a message box instead.
 */
using System;
using System.Linq;
using System.Windows;
using Cyvira.Core.Devices;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;

namespace Cyvira.WPF.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for EditDeviceDialog.xaml
    /// </summary>
    public partial class EditDeviceDialog : Window
    {
        /// <summary>
        /// Set by Connect so that a second call throws instead of attaching the button handlers
        /// again.
        /// </summary>
        private bool Connected = false;

        public Option<Unique<Device>> Device
            => _Device.Value;
        /// <summary>
        /// Starts as None and only gets a value in Connect.
        /// </summary>
        private readonly Locked<Option<Unique<Device>>> _Device
            = LockedUtil.Locked<Option<Unique<Device>>>(Option<Unique<Device>>.None);
        public EditDeviceDialog()
        {
            InitializeComponent();
        }

        public void Connect(AppManagerWPF manager, Unique<Device> unique)
        {
            // Throws when called off the dialog's UI thread, since the rest of the method reads
            // and writes controls.
            Dispatcher.VerifyAccess();
            if (Connected)
            {
                throw new InvalidOperationException("UI already connected.");
            }
            Connected = true;
            _Device.Value = unique;
            var device = unique.Value;
            // Only a custom name is put in the box, and on Apply a blank box is read back as no
            // custom name.
            if (device.HasCustomName)
            {
                DeviceName.Text = device.NameOrDefault;
            }
            ConnectionType.SetItemsSource(new[]
            {
                ObjectUtil.Named(typeof(SerialPortConnection), "Serial Port"),
            });
            // Selects by the connection's runtime type, which must match the Type value of one of
            // the named items.
            ConnectionType.SelectedValue = device.Connection.GetType();
            COMPort.ItemsSource = SerialPortConnection.Ports;
            BaudRate.ItemsSource = BaudRates.Standard;
            if (device.Connection is SerialPortConnection serial)
            {
                COMPort.SelectedItem = serial.COMPort;
                BaudRate.SelectedItem = serial.BaudRate;
            }
            // Offers the 26 single letters 'A' through 'Z' as device IDs.
            DeviceID.ItemsSource = Enumerable.Range('A', 26).Select(x => ((char)x).ToString());
            DeviceID.SelectedItem = device.DeviceID;
            // Shows whole milliseconds and drops any fraction, so 250.7 ms shows as 250.
            PollingRate.Text = ((int)device.PollingRate.TotalMilliseconds).ToString();
            Cancel.Click += (sender, e) => Close();
            Delete.ClickWait(async () =>
            {
                try
                {
                    if (!manager.MessageManager.ShowYesNo(
                        "Deleting a Device will remove any windows displaying it " +
                        "and cause any existing Logs, Scripts, or Events that use " +
                        "this Device to produce errors. Continue?",
                        "Confirm").Yes)
                    {
                        return;
                    }
                    // Awaited before Close, so a failed removal leaves the dialog open and the
                    // catch reports the error.
                    await manager.DeviceManager.Remove(unique.ID);
                    Close();
                }
                catch (Exception ex)
                {
                    manager.MessageManager.ShowOK(
                        ExceptionUtil.CombinedMessage(ex, "Failed to delete Device."),
                        "Message");
                }
            });
            Apply.ClickWait(async () =>
            {
                try
                {
                    var name = DeviceName.Text;
                    // Empty or whitespace-only text becomes None, which clears the custom name.
                    var customName = string.IsNullOrWhiteSpace(name)
                        ? Option<string>.None : name;
                    var deviceID = DeviceID.SelectedItem as string;
                    if (deviceID == null)
                    {
                        manager.MessageManager.ShowOK("Must select device ID.", "Message");
                        return;
                    }
                    // Rejects text that is not an integer and values below 1, so "0" or "abc"
                    // shows the message and keeps the dialog open.
                    if (StringUtil.ParseInt(PollingRate.Text).HasValue(out var pollingRate) == false
                        || pollingRate < 1)
                    {
                        manager.MessageManager.ShowOK(
                            "Polling rate must be a valid positive integer.",
                            "Message");
                        return;
                    }
                    var connType = ConnectionType.SelectedValue as Type;
                    if (connType == null)
                    {
                        manager.MessageManager.ShowOK("Must select connection type.", "Message");
                        return;
                    }
                    // Only serial port settings are written, so for any other connection type no
                    // device field changes before the refresh.
                    if (connType == typeof(SerialPortConnection))
                    {
                        var com = COMPort.SelectedItem as string;
                        if (com == null)
                        {
                            manager.MessageManager.ShowOK("Must select COM port.", "Message");
                            return;
                        }
                        if (!(BaudRate.SelectedItem is int baudRate))
                        {
                            manager.MessageManager.ShowOK("Must select baud rate.", "Message");
                            return;
                        }
                        var connection = new SerialPortConnection(com, baudRate);
                        // A candidate built from the form values is checked against existing
                        // devices before anything is changed, so a rejected edit leaves the device
                        // untouched.
                        if (manager.DeviceManager.FindSimilar(new Device(
                            customName, deviceID, connection)).HasValue(out var found))
                        {
                            manager.MessageManager.ShowOK(
                                "Device with same configuration (" + found.Value.NameOrDefault
                                + ") already exists.",
                                "Message");
                            return;
                        }
                        device.Name = customName;
                        device.DeviceID = deviceID;
                        // The old connection is closed first, and an equivalent connection the
                        // device manager already has is reused in place of the new one.
                        await device.Connection.Close();
                        device.Connection = manager.DeviceManager
                            .FindSimilar(connection)
                            .Or(() => connection);
                        device.PollingRate = TimeSpan.FromMilliseconds(pollingRate);
                    }
                    // Errors from Refresh are swallowed, so the dialog still closes once the
                    // fields are set.
                    try
                    {
                        await device.Refresh();
                    }
                    catch
                    {
                    }
                    Close();
                }
                catch (Exception ex)
                {
                    manager.MessageManager.ShowOK(
                        ExceptionUtil.CombinedMessage(ex, "Failed to apply changes."),
                        "Message");
                }
            });
        }
    }
}
