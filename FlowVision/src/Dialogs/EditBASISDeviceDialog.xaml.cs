/*
 * Dialog for editing a BASIS device over a Modbus RTU connection. The Guid overload looks the
 * device up in the manager and hands it to the Unique overload, and an unknown ID does nothing.
 * The Unique overload may run only once, on the UI thread: it stores the device, fills the
 * controls from it and wires Cancel, Delete and Apply. Apply checks every field, rejects a
 * configuration matching another device, then writes name, ID, Modbus ID, connection and polling
 * rate, refreshes and closes.
 */
using System;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;

namespace FlowVision.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for EditBASISDeviceDialog.xaml
    /// </summary>
    public partial class EditBASISDeviceDialog : Window
    {
        /// <summary>
        /// Set by the first Connect call so that a second call throws instead of wiring the buttons
        /// twice.
        /// </summary>
        private bool Connected = false;

        public Option<Unique<BASISDevice>> Device => _Device.Value;
        /// <summary>
        /// None until Connect stores the device; Device reads the current value through this Locked
        /// wrapper.
        /// </summary>
        private readonly Locked<Option<Unique<BASISDevice>>> _Device = LockedUtil.Locked(Option<Unique<BASISDevice>>.None);

        public EditBASISDeviceDialog()
        {
            InitializeComponent();
        }

        public void Connect(AppManagerFV manager, Guid id)
        {
            // Throws unless called on the dialog's dispatcher thread.
            Dispatcher.VerifyAccess();

            var new_item = EnumerableUtil.TryFind(manager.DeviceManager.Devices, item => item.ID == id);

            if(new_item.HasValue(out var item))
            {
                // The cast throws if the device found under this ID is not a BASISDevice.
                var new_unique = new Unique<BASISDevice>(id, (BASISDevice)item.Value);
                Connect(manager, new_unique);
            }
        }

        public void Connect(AppManagerFV manager, Unique<BASISDevice> unique)
        {
            Dispatcher.VerifyAccess();

            if(Connected)
            {
                throw new InvalidOperationException("UI already connected.");
            }
            Connected = true;

            _Device.Value = unique;
            var device = unique.Value;

            //Device name
            if(device.HasCustomName)
            {
                DeviceName.Text = device.NameOrDefault;
            }

            //Connection type
            WPFUtil.SetItemsSource(ConnectionType, new[]
            {
                ObjectUtil.Named(typeof(ModbusConnection), "Modbus RTU"),
            });
 
            ConnectionType.SelectedValue = device.Connection.GetType();

            COMPort.ItemsSource = ModbusConnection.Ports;
            BaudRate.ItemsSource = new[] { 9600, 19200, 38400, 57600, 115200 };

            if(device.Connection is ModbusConnection modbus)
            {
                COMPort.SelectedItem = modbus.COMPort;
                BaudRate.SelectedItem = modbus.BaudRate;
            }
                     
            //Device ID
            DeviceID.Text = device.DeviceID;
            // Shown in whole milliseconds; the int cast truncates, so 250.7 ms shows as "250".
            PollingRate.Text = ((int)device.PollingRate.TotalMilliseconds).ToString();

            Cancel.Click += (sender, e) =>
            {
                Close();
            };

            WPFUtil.ClickWait(Delete, async () =>
            {
                try
                {
                    // Answering No leaves the device and the dialog untouched.
                    if(!manager.MessageManager.ShowYesNo("Deleting a Device will remove any windows displaying it and cause any existing Logs, Scripts, or Events that use this Device to produce errors. Continue?", "Confirm").Yes)
                    {
                        return;
                    }
                    await manager.DeviceManager.Remove(unique.ID);
                    Close();
                    // After closing, focus goes back to the main window.
                    App.Current.MainWindow.Focus();
                }
                catch(Exception ex)
                {
                    manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to delete Device."), "Message");
                }
            });

            WPFUtil.ClickWait(Apply, async () =>
            {
                try
                {
                    var name_text = DeviceName.Text;
                    // A blank or whitespace-only name is stored as None rather than as an empty
                    // string.
                    var name = string.IsNullOrWhiteSpace(name_text) ? Option<string>.None : name_text;

                    var device_id_text = DeviceID.Text;
                    if(device_id_text == null)
                    {
                        manager.MessageManager.ShowOK("Must select device ID.", "Message");
                        return;
                    }
                    if(!StringUtil.ParseInt(device_id_text).HasValue(out var device_id))
                    {
                        manager.MessageManager.ShowOK("Device ID must be a valid positive integer.", "Message");
                        return;
                    }
                    // Only IDs 1 to 247 pass: "0" and "248" are rejected, "247" is accepted.
                    if(device_id > 247 || device_id < 1)
                    {
                        manager.MessageManager.ShowOK("Device ID must be between 1 and 247.", "Message");
                        return;
                    }

                    // Must parse and be at least 1 ms, so "0" and non-numeric text are rejected.
                    if(!StringUtil.ParseInt(PollingRate.Text).HasValue(out var polling_rate) || polling_rate < 1)
                    {
                        manager.MessageManager.ShowOK("Polling rate must be a valid positive integer.", "Message");
                        return;
                    }

                    if(!(ConnectionType.SelectedValue is Type type))
                    {
                        manager.MessageManager.ShowOK("Must select connection type.", "Message");
                        return;
                    }

                    // Changes are written only for a Modbus connection; for any other type, the
                    // refresh and close below still run.
                    if(type == typeof(ModbusConnection))
                    {
                        if(!(COMPort.SelectedItem is string comport))
                        {
                            manager.MessageManager.ShowOK("Must select COM port.", "Message");
                            return;
                        }
                        if(!(BaudRate.SelectedItem is int baud_rate))
                        {
                            manager.MessageManager.ShowOK("Must select baud rate.", "Message");
                            return;
                        }

                        var connection = new ModbusConnection(comport, baud_rate);
                        // This BASISDevice is built only for the comparison; when a match exists,
                        // nothing on the device has been changed yet.
                        if(manager.DeviceManager.FindSimilar(new BASISDevice(name, device_id_text, connection)).HasValue(out var similar))
                        {
                            manager.MessageManager.ShowOK("Device with same configuration (" + similar.Value.NameOrDefault + ") already exists.", "Message");
                            return;
                        }

                        // From here on the live device is modified. Name and ID are set before the
                        // Modbus ID write, so they stay changed even if that write fails.
                        device.Name = name;
                        device.DeviceID = device_id_text;

                        try
                        {
                            await device.Config.ChangeModbusID(device_id);
                        }
                        catch(Exception ex)
                        {
                            // A failed Modbus ID change is only reported, and the connection and
                            // polling updates still go ahead.
                            manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to update device Modbus ID."), "Message");
                        }

                        // The old connection is closed first, then replaced by an existing similar
                        // connection from the manager if one exists, otherwise by the new one.
                        await device.Connection.Close();
                        device.Connection = manager.DeviceManager.FindSimilar<ModbusConnection>(connection).Or(() => connection);

                        // For example, "500" becomes a 0.5 second interval.
                        device.PollingRate = TimeSpan.FromMilliseconds(polling_rate);
                    }

                    try
                    {
                        // Refresh errors are ignored so the dialog still closes after applying.
                        await device.Refresh();
                    }
                    catch
                    {
                    }

                    Close();
                }
                catch(Exception ex)
                {
                    // Any other failure is shown and leaves the dialog open, possibly with some
                    // fields already written.
                    manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to apply changes."), "Message");
                }
            });
        }
    }
}
