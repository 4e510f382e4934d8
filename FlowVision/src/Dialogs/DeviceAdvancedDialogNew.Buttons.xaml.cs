/*
 * Handles the advanced device dialog's buttons. OK writes the edited valve offset, PID, control
 * type, auto tare and, when shown, setpoint ramp settings to the device, then reloads each section
 * into the form through its Update method. Store writes the two EEPROM save flags. Refresh and
 * Reload re-read settings and then close the window. Each section runs in its own try block, so a
 * device error is shown in a message box and the next section still runs; a field that fails to
 * parse instead returns from the whole handler, keeping writes already made and skipping every
 * later section.
 */
using Cyvira.Core;
using Cyvira.Core.Data;
using Cyvira.Core.Util;
using FlowVision.ViewModels;
using NLog;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FlowVision.Views.Dialogs
{
    public partial class DeviceAdvancedDialogNew : Window
    {
        private async void btn_OK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Valve Offset
                {
                    Option<double> offset = StringUtil.ParseDouble(ValveOffset.Text);
                    if (!offset.HasValue(out double value))
                    {
                        manager.MessageManager.ShowOK("Valve offset value must be a valid number.", "Message");
                        return;
                    }

                    // The offset is written only after its text parses. UpdateValveOffset then
                    // reloads the field from the device, so the form does not keep showing the
                    // typed text after the write.
                    await device.Control.WriteReadValveDriveOffsetPercent(value);
                    await UpdateValveOffset(device);
                }
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to write valve drive offset."), "Message");
            }

            try
            {
                // PID Type
                {
                    PIDType type = (PIDType)PIDTypes.SelectedValue;
                    PID pid;
                    if (type == PIDType.PDF)
                    {
                        Option<int> p = StringUtil.ParseInt(PValue.Text);
                        if (!p.HasValue(out int pValue))
                        {
                            manager.MessageManager.ShowOK("P value must be a valid integer.", "Message");
                            return;
                        }

                        Option<int> d = StringUtil.ParseInt(DValue.Text);
                        if (!d.HasValue(out int dValue))
                        {
                            manager.MessageManager.ShowOK("D value must be a valid integer.", "Message");
                            return;
                        }

                        pid = new PDF(pValue, dValue);
                    }
                    else if (type == PIDType.PDDI)
                    {
                        Option<int> p = StringUtil.ParseInt(PValue.Text);
                        if (!p.HasValue(out int pValue))
                        {
                            manager.MessageManager.ShowOK("P value must be a valid integer.", "Message");
                            return;
                        }

                        Option<int> d = StringUtil.ParseInt(DValue.Text);
                        if (!d.HasValue(out int dValue))
                        {
                            manager.MessageManager.ShowOK("D value must be a valid integer.", "Message");
                            return;
                        }

                        Option<int> i = StringUtil.ParseInt(IValue.Text);
                        if (!i.HasValue(out int iValue))
                        {
                            manager.MessageManager.ShowOK("I value must be a valid integer.", "Message");
                            return;
                        }

                        pid = new PDDI(pValue, dValue, iValue);
                    }
                    else
                    {
                        // Any other type throws here. The catch below turns it into a "Failed to
                        // write PID settings." message, and the control section still runs
                        // afterwards.
                        throw new Exception($"Unexpected PID type ({type}).");
                    }

                    // After the write, the PID type is reloaded before the gains, so the gain
                    // fields are refreshed for the type the device now holds.
                    await device.PID.WriteRead(pid);
                    await UpdatePIDType(device);
                    await UpdatePID(device);
                }
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to write PID settings."), "Message");
            }

            // Control
            try
            {
                // The wait cursor covers the paused write and both reads. The finally clears it
                // even when one of them throws.
                Mouse.OverrideCursor = Cursors.Wait;

                object value = ControlType.SelectedValue;
                // If the selected value is not a ControlType, the as cast gives null and the write
                // is skipped. The setpoint source and control type are still re-read below.
                ControlType controlType = value as ControlType;
                if (controlType != null)
                {
                    // Update available control type prevents selection of unavailable control types, so we don't need to verify.
                    await device.PausePolling(async () =>
                    {
                        // The data frame layout follows the control type, so it is re-read after
                        // the write.
                        await device.Control.WriteReadType(controlType);
                        await device.DataFrame.Refresh();
                    });
                }

                await UpdateSetpointSource(device);
                await UpdateControlType(device);
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to write Control settings."), "Message");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            try
            {
                // Auto Tare
                {
                    // The delay is parsed before anything is written. An invalid delay therefore
                    // leaves both the enabled flag and the delay unchanged on the device, and the
                    // ramp section is skipped.
                    Option<double> seconds = StringUtil.ParseDouble(AutoTareDelay.Text);
                    if (!seconds.HasValue(out double delay))
                    {
                        manager.MessageManager.ShowOK("Auto tare delay must be a valid number.", "Message");
                        return;
                    }

                    // A checkbox with no state (null) counts as disabled. The flag is written
                    // before the delay, so a failure on the delay write can leave the new flag in
                    // place.
                    await device.Tare.WriteReadAutoTare(AutoTareEnabled.IsChecked ?? false);
                    await device.Tare.WriteReadAutoTareSeconds(delay);
                    await UpdateAutoTare(device);
                }
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to write auto tare settings."), "Message");
            }

            // Setpoint Ramp
            if (SetpointRampRatePanel.Visibility == Visibility.Visible)
            {
                // This section only runs when the ramp panel is visible. Its checks sit outside
                // any try block, and since it is the last section a failed check skips nothing
                // else.
                Option<double> rate = StringUtil.ParseDouble(SetpointRampRateTB.Text);
                if (!rate.HasValue(out double rateValue))
                {
                    manager.MessageManager.ShowOK("Setpoint ramp rate must be a valid number", "Message");
                    return;
                }

                // Only values below zero are rejected. For example, -1 is refused, while 0 passes
                // and is written.
                if (rateValue < 0)
                {
                    manager.MessageManager.ShowOK("Setpoint ramp rate cannot be a negative value", "Message");
                    return;
                }

                // The reading carries the selected time unit and the raw value, so a rate of 5
                // with a per-second unit is sent as 5 in that unit.
                Named<UnitOfMeasure> timeUnitWrapped = SetpointRampTimeUnit.SelectedItem as Named<UnitOfMeasure>;
                // A null selection means no time unit item is chosen, and nothing is written.
                if (timeUnitWrapped == null)
                {
                    manager.MessageManager.ShowOK("Setpoint ramp rate must specify a time unit", "Message");
                    return;
                }

                try
                {
                    // The rate is wrapped as the volumetric flow statistic in the chosen time
                    // unit. Unlike the other sections this is a plain write, and
                    // UpdateSetpointRamp refreshes the form afterwards.
                    await device.Control.WriteSetpointMaxRampRate(new Reading(new MeasurementInfo(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.VolFlow), timeUnitWrapped.Value), rateValue));
                    await UpdateSetpointRamp(device);
                }
                catch (Exception ex)
                {
                    manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to write Setpoint Ramp Rate settings."), "Message");
                }
            }
        }

        private async void btn_Store_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // EEPROM
                await device.EEPROM.WriteReadSaveSetpoint(SaveSetpointEEPROM.IsChecked ?? false);
                // Both save flags treat a null checkbox state as false. The setpoint flag is
                // written first, and UpdateEEPROM reloads the form only if both writes succeed.
                await device.EEPROM.WriteReadSaveGas(SaveGasEEPROM.IsChecked ?? false);
                await UpdateEEPROM(device);
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to write EEPROM settings."), "Message");
            }
        }

        /// <summary>
        /// Re-reads only the EEPROM flags, without touching the other sections.
        /// </summary>
        private async void btn_Refresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await UpdateEEPROM(device);
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to read EEPROM settings."), "Message");
            }

            // The window closes whether or not the read succeeded.
            Close();
        }

        /// <summary>
        /// Re-reads every section that OK writes except the setpoint ramp. Each section has its own
        /// try block, so one failed read does not stop the others.
        /// </summary>
        private async void btn_Reload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await UpdateValveOffset(device);
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to read valve drive offset."), "Message");
            }

            try
            {
                await UpdatePIDType(device);
                await UpdatePID(device);
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to read PID settings."), "Message");
            }

            try
            {
                // The list of available control types is reloaded first, before the setpoint
                // source and the current control type are read into the form.
                await UpdateAvailableControlTypes(device);
                await UpdateSetpointSource(device);
                await UpdateControlType(device);
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to read Control settings."), "Message");
            }

            try
            {
                await UpdateAutoTare(device);
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to read auto tare settings."), "Message");
            }

            // As with Refresh, the dialog closes even when some of the reads failed.
            Close();
        }
    }
}
