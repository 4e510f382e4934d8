/*
 * Pushes the settings typed or selected in the advanced device dialog to the device and reads them
 * back into the dialog. IOk works through NTP, averaging, STP, averaging again and then default
 * units, each in its own try block. Each block writes through the device's command groups and then
 * asks the dialog to update the matching section. An exception in one block shows a message and
 * lets the next block run, while a field that fails to parse returns from IOk at once and skips
 * every later block. The totalizer methods read or write the totalizer type on their own, and
 * ReadTotalizer closes the dialog afterwards.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Cyvira.Core.Commands;
using Cyvira.Core.Data;
using Cyvira.Core.Util;

namespace FlowVision.Views.Dialogs {
    /// <summary>
    /// Interaction logic for DeviceAdvancedDialogNew.xaml
    /// </summary>
    public partial class DeviceAdvancedDialogNew : Window {
        /// <summary>
        /// Because the sections are separate try blocks, a device error in NTP still leaves
        /// averaging, STP and units to be attempted. An unparsable number instead stops everything
        /// after it, and sections before it stay written.
        /// </summary>
        async Task IOk() {
            try {
                var temp = StringUtil.ParseDouble(this.dialog.NTPTemp.Text);
                // HasValue reports whether parsing gave a number and hands it out in t; text such
                // as "abc" shows the message and ends IOk, so no later section is written.
                if (!temp.HasValue(out double t)) {
                    this.manager.MessageManager.ShowOK("Temperature must be a valid number.", "Message");
                    return;
                }
                var press = StringUtil.ParseDouble(this.dialog.NTPPress.Text);
                if (!press.HasValue(out double p)) {
                    this.manager.MessageManager.ShowOK("Pressure must be a valid number.", "Message");
                    return;
                }
                // The pressure (atm) is converted to PSIA before it reaches the device, while
                // the temperature is sent as parsed.
                await this.device.STP.WriteReadNTP(new Cyvira.Core.Data.STP(t, ConvertPressure(p)));
                // The dialog's NTP fields are filled from the device only after the write
                // succeeded; a failed write jumps to the catch and leaves the typed values in
                // place.
                await this.dialog.UpdateNTP(this.device);
            } catch (Exception ex2) {
                this.manager.MessageManager.ShowOK(ex2.CombinedMessage("Failed to write NTP."), "Message");
            }

            try {
                // The same avg variable is reused for the pressure value below; both integers must
                // parse before either is written.
                var avg = StringUtil.ParseInt(this.dialog.FlowAverage.Text);
                if (!avg.HasValue(out int fAvg)) {
                    this.manager.MessageManager.ShowOK("Flow average ms must be a valid integer.", "Message");
                    return;
                }
                avg = StringUtil.ParseInt(this.dialog.PressureAverage.Text);
                if (!avg.HasValue(out int pAvg)) {
                    this.manager.MessageManager.ShowOK("Pressure average ms must be a valid integer.", "Message");
                    return;
                }
                // Flow is written before pressure, so if the pressure write throws, the new flow
                // average stays on the device and UpdateAveraging is skipped.
                await this.device.Flow.WriteReadAveragingMS(fAvg);
                await this.device.Pressure.WriteReadAveragingMS(pAvg);
                await this.dialog.UpdateAveraging(this.device);
            } catch (Exception ex3) {
                this.manager.MessageManager.ShowOK(ex3.CombinedMessage("Failed to write averaging values."), "Message");
            }

            try {
                var temp = StringUtil.ParseDouble(this.dialog.STPTemp.Text);
                if (!temp.HasValue(out double t)) {
                    this.manager.MessageManager.ShowOK("Temperature must be a valid number.", "Message");
                    return;
                }
                var press = StringUtil.ParseDouble(this.dialog.STPPress.Text);
                if (!press.HasValue(out double p)) {
                    this.manager.MessageManager.ShowOK("Pressure must be a valid number.", "Message");
                    return;
                }
                // STP goes through the same pressure conversion as NTP above, but takes its values
                // from the STP text boxes.
                await this.device.STP.WriteReadSTP(new Cyvira.Core.Data.STP(t, ConvertPressure(p)));
                await this.dialog.UpdateSTP(this.device);
            } catch (Exception ex4) {
                this.manager.MessageManager.ShowOK(ex4.CombinedMessage("Failed to write STP."), "Message");
            }

            try {
                // Reads the same FlowAverage and PressureAverage boxes as the earlier averaging
                // block and writes them again, now after the STP write.
                var avg = StringUtil.ParseInt(this.dialog.FlowAverage.Text);
                if (!avg.HasValue(out int fAvg)) {
                    this.manager.MessageManager.ShowOK("Flow average ms must be a valid integer.", "Message");
                    return;
                }
                avg = StringUtil.ParseInt(this.dialog.PressureAverage.Text);
                if (!avg.HasValue(out int pAvg)) {
                    this.manager.MessageManager.ShowOK("Pressure average ms must be a valid integer.", "Message");
                    return;
                }
                await this.device.Flow.WriteReadAveragingMS(fAvg);
                await this.device.Pressure.WriteReadAveragingMS(pAvg);
                await this.dialog.UpdateAveraging(this.device);
            } catch (Exception ex5) {
                this.manager.MessageManager.ShowOK(ex5.CombinedMessage("Failed to write averaging values."), "Message");
            }

            try {
                // update records whether any default unit was written, so the device-side
                // refreshes below run only in that case.
                var update = false;
                // A null SelectedValue, from no selection or a value that is not a UnitOfMeasure,
                // skips that category. Categories are written one by one, so a failure partway
                // leaves earlier categories changed and skips the refreshes.
                var press = this.dialog.PressureUnits.SelectedValue as UnitOfMeasure;
                if (press != null) {
                    await this.device.Measurement.WriteReadDefaultUnit(Category.Pressure, press);
                    update = true;
                }
                var temp = this.dialog.TemperatureUnits.SelectedValue as UnitOfMeasure;
                if (temp != null) {
                    await this.device.Measurement.WriteReadDefaultUnit(Category.Temperature, temp);
                    update = true;
                }
                var volFlow = this.dialog.VolFlowUnits.SelectedValue as UnitOfMeasure;
                if (volFlow != null) {
                    await this.device.Measurement.WriteReadDefaultUnit(Category.VolumetricFlow, volFlow);
                    update = true;
                }
                var massFlow = this.dialog.MassFlowUnits.SelectedValue as UnitOfMeasure;
                if (massFlow != null) {
                    await this.device.Measurement.WriteReadDefaultUnit(Category.MassFlow, massFlow);
                    update = true;
                }
                var volUh = this.dialog.VolUnits.SelectedValue as UnitOfMeasure;
                if (volUh != null) {
                    await this.device.Measurement.WriteReadDefaultUnit(Category.Volume, volUh);
                    update = true;
                }
                var mass = this.dialog.MassUnits.SelectedValue as UnitOfMeasure;
                if (mass != null) {
                    await this.device.Measurement.WriteReadDefaultUnit(Category.Mass, mass);
                    update = true;
                }
                if (update) {
                    // After a unit change the default units are read again, and the data frame,
                    // control and STP groups are refreshed before the dialog so it draws from
                    // freshly read groups.
                    await this.device.Measurement.ReadDefaultUnit.Refresh(3);
                    await ((ICommandGroup)this.device.DataFrame).Refresh();
                    await ((ICommandGroup)this.device.Control).Refresh();
                    await ((ICommandGroup)this.device.STP).Refresh();
                }
                // The dialog is refreshed even when no unit was selected and nothing was written.
                await this.dialog.Refresh();
            } catch (Exception ex6) {
                this.manager.MessageManager.ShowOK(ex6.CombinedMessage("Failed to apply units."), "Message");
            }
        }

        async Task ReadTotalizer() {
            try {
                await this.dialog.UpdateTotalizer(this.device);
            } catch (Exception ex) {
                this.manager.MessageManager.ShowOK(ex.CombinedMessage("Failed to read Totalizer settings."), "Message");
            }
            // The dialog is closed whether the read succeeded or its error was shown.
            this.dialog.Close();
        }

        async Task IWriteTotalizer() {
            try {
                var type = this.dialog.TotalizerType.SelectedItem;
                // Only a real TotalizerType is written; no selection leaves the device setting
                // untouched and shows no message.
                if (type is Cyvira.Core.Data.TotalizerType tt) {
                    await this.device.Totalizer.WriteReadType(tt);
                    await this.dialog.UpdateTotalizer(this.device);
                }
            } catch (Exception ex) {
                // A failure in WriteReadType skips UpdateTotalizer, so the dialog keeps showing
                // the chosen type rather than the value read back from the device.
                this.manager.MessageManager.ShowOK(ex.CombinedMessage("Failed to write Totalizer settings."), "Message");
            }
        }
    }
}
