/*
 * Reads a Device's advanced settings and shows them in the dialog's controls, with one async
 * method for each group of settings. Each method first awaits its device reads. It then makes one
 * Dispatcher.InvokeAsync call that sets selections, text and visibility, because WPF controls may
 * only be touched on the thread that owns them. The methods share no state except the dialog's
 * named controls. Methods that touch the same control together decide its final state; for
 * example, UpdatePIDType and UpdatePID both set IValue. ConvertPressure is a static helper that
 * uses no device or dialog state.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;
using FlowVision.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FlowVision.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for DeviceAdvancedDialogNew.xaml
    /// </summary>
    public partial class DeviceAdvancedDialogNew : Window
    {
        /// <summary>
        /// Reads the default unit for six statistics, each looked up by ID in
        /// FeatureProperties.Statistics, and then the list of available measurements, all before
        /// switching to the UI thread. Each unit becomes the selected item of its ComboBox. A
        /// ComboBox is shown only when some available entry has the matching Category. For example,
        /// if nothing in available is in Category.Mass, MassUnits is collapsed even though its
        /// selection was still set.
        /// </summary>
        private async Task UpdateUnits(Device device)
        {
            var pUnit = await device.Measurement.ReadDefaultUnit.ResultOrRun(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.AbsPressure));
            var tUnit = await device.Measurement.ReadDefaultUnit.ResultOrRun(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.StreamTemp));
            var vfUnit = await device.Measurement.ReadDefaultUnit.ResultOrRun(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.VolFlow));
            var mfUnit = await device.Measurement.ReadDefaultUnit.ResultOrRun(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.MassFlow));
            var vUnit = await device.Measurement.ReadDefaultUnit.ResultOrRun(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.TotalVolume));
            var mUnit = await device.Measurement.ReadDefaultUnit.ResultOrRun(FeatureProperties.Statistics.Find(FeatureProperties.Statistics.ID.TotalMass));
            var available = await device.Measurement.ReadAvailable.ResultOrRun();

			await Dispatcher.InvokeAsync(() =>
            {
                PressureUnits.SelectedItem = pUnit;
                TemperatureUnits.SelectedItem = tUnit;
                VolFlowUnits.SelectedItem = vfUnit;
                MassFlowUnits.SelectedItem = mfUnit;
                VolUnits.SelectedItem = vUnit;
                MassUnits.SelectedItem = mUnit;

                PressureUnits.Visibility = available.Any(x => x.Category == Category.Pressure) ? Visibility.Visible : Visibility.Collapsed;
                TemperatureUnits.Visibility = available.Any(x => x.Category == Category.Temperature) ? Visibility.Visible : Visibility.Collapsed;
                VolFlowUnits.Visibility = available.Any(x => x.Category == Category.VolumetricFlow) ? Visibility.Visible : Visibility.Collapsed;
                MassFlowUnits.Visibility = available.Any(x => x.Category == Category.MassFlow) ? Visibility.Visible : Visibility.Collapsed;
                VolUnits.Visibility = available.Any(x => x.Category == Category.Volume) ? Visibility.Visible : Visibility.Collapsed;
                MassUnits.Visibility = available.Any(x => x.Category == Category.Mass) ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Builds the ControlType choices from the device's available control types. Each type is
        /// tested with HasControl, and types that return false are dropped. Each statistic that
        /// remains is wrapped with ControlType.Statistic and labelled with the statistic's Name.
        /// </summary>
        private async Task UpdateAvailableControlTypes(Device device)
        {
            var available = await device.Control.ReadAvailableTypes.ResultOrRun();

			await Dispatcher.InvokeAsync(() =>
			{
                // The current selection is captured before the item list is replaced and assigned
                // back afterwards, so a refresh tries to keep the user's current choice.
                var oldSelection = ControlType.SelectedItem;
                ControlType.SetItemsSource(available.Select(x => (x.HasControl(out var stat), stat)).Where(x => x.Item1).Select(x => Cyvira.Core.Data.ControlType.Statistic(x.Item2).Named(x.Item2.Name)));
                ControlType.SelectedItem = oldSelection;
            });
        }

        /// <summary>
        /// Reads both the list of setpoint sources and the current source before touching the UI.
        /// The items are assigned first and the value second, so the selection is looked up among
        /// the freshly loaded sources.
        /// </summary>
        private async Task UpdateSetpointSource(Device device)
        {
            var available = await device.Control.ReadAvailableSetpointSources.ResultOrRun();
            var setpointSource = await device.Control.ReadSetpointSource.ResultOrRun();

			await Dispatcher.InvokeAsync(() =>
			{
                SetpointSource.SetItemsSource(available);

                SetpointSource.SelectedValue = setpointSource;
            });
        }

        /// <summary>
        /// The gas table is read whatever the version. Only when version.AtLeast(5, 0, 0) is true
        /// does the method show ComposerTab, fill the blend-gas picker with each gas labelled by
        /// its Name, and run the composer table read. Otherwise the tab's visibility is left as it
        /// was; it is never collapsed here.
        /// </summary>
        private async Task UpdateComposerBlends(Device device)
        {
            var version = (await device.ManufactureInfo.Read.ResultOrRun()).Version;

            var gases = await device.Gas.ReadTable.ResultOrRun();

            if (version.AtLeast(5, 0, 0))
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    ComposerTab.Visibility = Visibility.Visible;

                    ComposerAddBlendGasSelect.SetItemsSource(gases.Select(z => z.Named(z.Name)));
                });

                // This read is awaited after the UI update, so the method completes only once the
                // composer table command has run. The explicit cast throws InvalidCastException if
                // device.Gas is of another type.
                await ((Cyvira.Core.Commands.Gas)device.Gas).COMPOSER.ReadTable.Run();
            }
        }

        /// <summary>
        /// The Control section is shown only when the read control type reports HasControl. The
        /// type is then selected in ControlType by value rather than by item.
        /// </summary>
        private async Task UpdateControlType(Device device)
        {
            var controlType = await device.Control.ReadType.ResultOrRun();

			await Dispatcher.InvokeAsync(() =>
			{
                // Setpoint
                Control.Visibility = controlType.HasControl(out _) ? Visibility.Visible : Visibility.Collapsed;
                ControlType.SelectedValue = controlType;
            });
        }

        /// <summary>
        /// TempC and PressATM of the STP reading are each passed through the Round extension before
        /// being shown as text.
        /// </summary>
        private async Task UpdateSTP(Device device)
        {
            var stp = await device.STP.ReadSTP.ResultOrRun();

            var available = await device.Measurement.ReadAvailable.ResultOrRun();

            await Dispatcher.InvokeAsync(() =>
            {
                STPTemp.Text = stp.TempC.Round().ToString();
                STPPress.Text = stp.PressATM.Round().ToString();

            });
        }

        /// <summary>
        /// Shows the NTP reading the same way: temperature and pressure are each rounded and then
        /// turned into text.
        /// </summary>
        private async Task UpdateNTP(Device device)
        {
            var ntp = await device.STP.ReadNTP.ResultOrRun();

            var available = await device.Measurement.ReadAvailable.ResultOrRun();

            await Dispatcher.InvokeAsync(() =>
            {
                NTPTemp.Text = ntp.TempC.Round().ToString();
                NTPPress.Text = ntp.PressATM.Round().ToString();

            });
        }

        /// <summary>
        /// TotalizerTab is collapsed only for TotalizerType.None and shown for any other type. The
        /// type is selected in the TotalizerType control in either case.
        /// </summary>
        private async Task UpdateTotalizer(Device device)
        {
            var totalizerType = await device.Totalizer.ReadType.ResultOrRun();

            await Dispatcher.InvokeAsync(() =>
            {
                TotalizerTab.Visibility = (totalizerType == Cyvira.Core.Data.TotalizerType.None) ? Visibility.Collapsed : Visibility.Visible;
                TotalizerType.SelectedItem = totalizerType;
            });
        }

        private async Task UpdatePIDType(Device device)
        {
            var pidType = await device.PID.ReadType.ResultOrRun();

            await Dispatcher.InvokeAsync(() =>
            {
                PIDTypes.SelectedValue = pidType;
                IValue.Visibility = (pidType == PIDType.PDDI) ? Visibility.Visible : Visibility.Collapsed;
                ILabel.Visibility = (pidType == PIDType.PDDI) ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Unpacks the gains by runtime type. PDF supplies P and D, and PDDI also supplies I. Any
        /// other type throws before the UI is touched.
        /// </summary>
        private async Task UpdatePID(Device device)
        {
            var pid = await device.PID.Read.ResultOrRun();

            // i stays 0 unless the PDDI branch runs.
            int p = 0, d = 0, i = 0;

            if (pid is PDF pdf)
            {
                p = pdf.P; d = pdf.D;
            }
            else if (pid is PDDI pddi)
            {
                p = pddi.P; d = pddi.D;
                i = pddi.I;
            }
            else
            {
                throw new Exception($"Unexpected PID type ({pid.GetType().Name}).");
            }

            await Dispatcher.InvokeAsync(() =>
            {
                PValue.Text = p.ToString();
                DValue.Text = d.ToString();

                // IValue's text is written only for PDDI. For other types it keeps its previous
                // text, which UpdatePIDType hides when it has run for the same type.
                if (pid.Type == PIDType.PDDI)
                {
                    IValue.Text = i.ToString();
                }
            });
        }

        /// <summary>
        /// Shows both averaging times and hides each box when no matching measurement is available.
        /// For example, if available holds only a VolumetricFlow entry, FlowAverage stays visible
        /// and PressureAverage collapses.
        /// </summary>
        private async Task UpdateAveraging(Device device)
        {
            var flowAveragingMS = await device.Flow.ReadAveragingMS.ResultOrRun();
            var pressureAveragingMS = await device.Pressure.ReadAveragingMS.ResultOrRun();
            var available = await device.Measurement.ReadAvailable.ResultOrRun();

            
            await Dispatcher.InvokeAsync(() =>
			{
                FlowAverage.Text = flowAveragingMS.ToString();
                PressureAverage.Text = pressureAveragingMS.ToString();

                FlowAverage.Visibility = available.Any(x => (x.Category == Category.MassFlow) || (x.Category == Category.VolumetricFlow)) ? Visibility.Visible : Visibility.Collapsed;
                PressureAverage.Visibility = available.Any(x => x.Category == Category.Pressure) ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private async Task UpdateValveOffset(Device device)
        {
            var valveOffset = await device.Control.ReadValveDriveOffsetPercent.ResultOrRun();
            // The offset is rounded off the UI thread, and only the text assignment is marshalled.
            await Dispatcher.InvokeAsync(() => ValveOffset.Text = valveOffset.Round().ToString());
        }

        /// <summary>
        /// Reads the auto-tare flag and then its delay. The delay is shown after Round(1).
        /// </summary>
        private async Task UpdateAutoTare(Device device)
        {
            var enabled = await device.Tare.ReadAutoTare.ResultOrRun();
            var delay = await device.Tare.ReadAutoTareSeconds.ResultOrRun();

            await Dispatcher.InvokeAsync(() =>
            {
                AutoTareEnabled.IsChecked = enabled;
				AutoTareDelay.Text = delay.Round(1).ToString();
			});
        }

        /// <summary>
        /// Unlike the other update methods here, this one reads both EEPROM save flags with Run
        /// rather than ResultOrRun.
        /// </summary>
        private async Task UpdateEEPROM(Device device)
        {
            var saveSetpoint = await device.EEPROM.ReadSaveSetpoint.Run();
            var saveGas = await device.EEPROM.ReadSaveGas.Run();

            await Dispatcher.InvokeAsync(() =>
            {
                SaveSetpointEEPROM.IsChecked = saveSetpoint;
                SaveGasEEPROM.IsChecked = saveGas;
            });
        }

        /// <summary>
        /// Converts between the pressure units with IDs 22 and 10 in the pressure unit table.
        /// </summary>
        internal static double ConvertPressure(double value)
        {
            // Passes value to UnitConversions.Convert with the Atmosphere unit and then the
            // PoundForcePerSqIn unit, both looked up in the Pressure category.
            return UnitConversions.Convert(value, FeatureProperties.Units.Find(Category.Pressure, FeatureProperties.Units.Pressure.ID.Atmosphere), FeatureProperties.Units.Find(Category.Pressure, FeatureProperties.Units.Pressure.ID.PoundForcePerSqIn));
        }
    }
}
