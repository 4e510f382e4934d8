/*
 * Validates and applies the advanced device dialog's settings, and reads unit-related values back
 * from the device. ApplyChanges_Click checks the name, device ID and polling rate. For Modbus
 * devices it also checks the COM port and baud rate. When the save toggle is checked, it stops
 * polling and writes pending ID and baud changes to the hardware, optionally also to other devices
 * on the same port. It then assigns the new settings and restarts polling. ReadUnits_Click reads
 * units, STP, NTP and averaging one after another, each guarded separately, then closes. The
 * IDChangedSinceConnected and BaudChangedSinceConnected flags are shared state that is cleared
 * once the matching change is written.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Data.ControlOptimization;
using Cyvira.Core.Devices;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FlowVision.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for DeviceAdvancedDialogNew.xaml
    /// </summary>
    public partial class DeviceAdvancedDialogNew : Window
    {
        /// <summary>
        /// Exceptions from any awaited device call fall to the outer catch and are shown as a
        /// message, leaving the dialog open; every validation failure also returns early without
        /// closing.
        /// </summary>
        private async void ApplyChanges_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var nameText = DeviceNameTextbox.Text;
                // A blank or whitespace-only name becomes None rather than a string of spaces.
                var name = string.IsNullOrWhiteSpace(nameText) ? Option<string>.None : (Option<string>)nameText;
                string deviceIDStr;
                deviceIDStr = DeviceID.Text;
                // Only an empty ID is rejected here; a whitespace ID passes this check.
                if (string.IsNullOrEmpty(deviceIDStr))
                {
                    manager.MessageManager.ShowOK("Must select device ID.", "Message");
                    return;
                }
                // The text is read as milliseconds, so "250" becomes a 250 ms rate; "0", "-5" or
                // "abc" reach the polling-rate message in the else branch.
                if (StringUtil.ParseInt(PollingRate.Text).HasValue(out int intPollRate) && intPollRate > 0)
                {
                    if (device.Connection is ModbusConnection)
                    {
                        string comTest;
                        {
                            // No selection gives null, which fails the string pattern and triggers
                            // the prompt.
                            object selection = COMPort.SelectedItem;
                            if (selection is string com)
                            {
                                comTest = com;
                            }
                            else
                            {
                                manager.MessageManager.ShowOK("Must select COM port.", "Message");
                                return;
                            }
                        }

                        int baud;
                        {
                            object selection = BaudRate.SelectedItem;
                            // The combo box holds boxed ints; a null or non-int selection fails
                            // this match.
                            if (selection is int selectedBaud)
                            {
                                baud = selectedBaud;
                            }
                            else
                            {
                                manager.MessageManager.ShowOK("Must select baud rate.", "Message");
                                return;
                            }
                        }
                        var saveToggle = SaveConnectionValuesToggle.IsChecked;
                        // IsChecked is a nullable bool, so an indeterminate (null) toggle counts
                        // as unchecked.
                        if (saveToggle == true)
                        {
                            // Polling stays stopped during the ID and baud writes; only the
                            // StartPolling call further down restarts it, and the
                            // duplicate-configuration return skips that call.
                            await device.StopPolling();

                            // If the ID is already taken, only a message is shown: the flag stays
                            // set and the method goes on to apply the other settings.
                            if (IDChangedSinceConnected)
                                if (manager.DeviceManager.Devices.Any(x => x.Value.DeviceID == deviceIDStr))
                                {
                                    manager.MessageManager.ShowOK(
                                        "Cannot change to target device ID when it is already assigned to another device.",
                                        "Message");
                                }
                                else
                                {
                                    // Only the first character is sent, upper-cased, so "b"
                                    // becomes 'B' and "12" becomes '1'.
                                    char newID = deviceIDStr.ToUpper()[0];
                                    await device.ChangeDeviceID(newID);
                                    IDChangedSinceConnected = false;
                                }

                            if (BaudChangedSinceConnected)
                            {
                                // The question is asked only when another device shares this
                                // connection name. Answering No still changes this device's baud
                                // in the step after the loop.
                                if (manager.DeviceManager.Devices.Any(x =>
                                        x.Value.Connection.Name == device.Connection.Name &&
                                        x.Value.NameOrDefault != device.NameOrDefault) &&
                                    manager.MessageManager
                                        .ShowYesNo(
                                            "Update all other devices on this COM port to the same baud rate?", "Confirm")
                                        .Yes)
                                {
                                    //if other devices on this COM port, give option to change baud for all of them
                                    foreach (var otherDevice in manager.DeviceManager.Devices.Where(x =>
                                        x.Value.Connection.Name == device.Connection.Name &&
                                        x.Value.NameOrDefault != device.NameOrDefault))
                                        switch (otherDevice.Value.Type)
                                        {
                                            // Devices of any other type are left at their current
                                            // baud rate.
                                            case DeviceType.Cyvira:
                                                await ((Device)otherDevice.Value).ChangeBaudRate(baud);
                                                break;
                                            case DeviceType.BASIS:
                                                await ((BASISDevice)otherDevice.Value).ChangeBaudRate(baud);
                                                break;
                                        }
                                }

                                await device.ChangeBaudRate(baud);
                            }
                        }

                        // This runs whether or not the save toggle was checked. It updates and
                        // closes the current connection, then clears the flag so the change is not
                        // repeated.
                        if (BaudChangedSinceConnected)
                        {
                            var con = (ModbusConnection)device.Connection;
                            await con.Update(baudRate: baud);
                            await device.Connection.Close();
                            BaudChangedSinceConnected = false;
                        }

                        // The new connection is used both to test for a duplicate configuration
                        // and as the fallback connection below.
                        ModbusConnection connection = new ModbusConnection(comTest, baud);

                        // Another device with the same configuration blocks the apply and keeps the
                        // dialog open; polling stopped above is not restarted on this path.
                        if (manager.DeviceManager.FindSimilar(new Device(name, deviceIDStr, connection), x => x.ID != unique.ID
                        ).HasValue(out var existing))
                        {
                            manager.MessageManager.ShowOK(
                                $"Device with same configuration ({existing.Value.NameOrDefault}) already exists.",
                                "Message");
                            return;
                        }
                        else
                        {
                            // The name and ID are assigned even if the device refused the ID
                            // change above.
                            device.Name = name;
                            device.DeviceID = deviceIDStr;
                            // Reuses a connection the device manager reports as similar, falling
                            // back to the newly built one.
                            device.Connection =
                                manager.DeviceManager.FindSimilar(connection).Or(() => connection);
                            device.PollingRate = TimeSpan.FromMilliseconds(intPollRate);
                            await device.StartPolling(true);
                        }
                    }
                    else
                    {
                        //NOT MODBUS
                        device.PollingRate = TimeSpan.FromMilliseconds(intPollRate);
                        // Without the save toggle, the non-Modbus path only updates the
                        // polling rate and leaves name and ID untouched.
                        if (SaveConnectionValuesToggle.IsChecked == true)
                        {
                            // Same sequence as the Modbus path, but with no baud or COM handling
                            // and no duplicate-configuration check.
                            await device.StopPolling();

                            if (IDChangedSinceConnected)
                                if (manager.DeviceManager.Devices.Any(x => x.Value.DeviceID == deviceIDStr))
                                {
                                    manager.MessageManager.ShowOK(
                                        "Cannot change to target device ID when it is already assigned to another device.",
                                        "Message");
                                }
                                else
                                {
                                    char newID = deviceIDStr.ToUpper()[0];
                                    await device.ChangeDeviceID(newID);
                                    IDChangedSinceConnected = false;
                                }

                            // As on the Modbus path, the name and ID are stored even when the ID
                            // change was refused.
                            device.Name = name;
                            device.DeviceID = deviceIDStr;
                            device.PollingRate = TimeSpan.FromMilliseconds(intPollRate);
                            await device.StartPolling(true);
                        }
                    }

                    // Reached only after a successful path; every early return above keeps the
                    // dialog open.
                    Close();
                 }
                else
                {
                    manager.MessageManager.ShowOK("Polling rate must be a valid positive integer.", "Message");
                }
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to apply changes."),
                    "Message");
            }
        }

        /// <summary>
        /// Each read has its own try, so one failure shows its message without stopping the later
        /// reads.
        /// </summary>
        private async void ReadUnits_Click(object sender, RoutedEventArgs e)
        {
            //read units
            try
            {
                await UpdateUnits(device);
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to read units."), "Message");
            }

            //read stp
            try
            {
                await UpdateSTP(device);
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to read STP."), "Message");
            }

            //read ntp
            try
            {
                await UpdateNTP(device);
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to read NTP."), "Message");
            }

            try
            {
                await UpdateAveraging(device);
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(
                    ExceptionUtil.CombinedMessage(ex, "Failed to read averaging values."), "Message");
            }

            // The dialog closes even if every read failed.
            Close();
        }
    }
}
