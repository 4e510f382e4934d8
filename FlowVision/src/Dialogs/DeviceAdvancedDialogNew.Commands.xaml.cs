/*
 * Reads device settings into this dialog, submits new composer gas blends, edits the pending blend
 * list and writes the control type. RefreshDevice runs each update in turn and collects failures
 * in the caller's list rather than stopping.
 */
using System.Windows;
using System.Threading.Tasks;
using Cyvira.Core.Devices;
using Cyvira.Core.Data;
using Cyvira.Core.Util;
using System.Linq;
using System;
using System.Collections.Generic;
using FlowVision.ViewModels;
using Telerik.Windows.Controls;
using System.Collections.Immutable;
using SciChart.Charting.Model.DataSeries;
using Cyvira.Core.Commands;
using Cyvira;
using MaterialDesignThemes.Wpf;
using System.IO.Compression;
using System.Windows.Controls;

using Gas = Cyvira.Core.Data.Gas;

namespace FlowVision.Views.Dialogs {
  public partial class DeviceAdvancedDialogNew {
    private async Task RefreshDevice(List<Exception> errors) {
      // Any exception from one step is added to errors, so later updates still run.
      async Task SafeHandle(Func<Task> body) {
        try {
          await body();
        } catch (Exception e) {
          errors.Add(e);
        }
      }

      await Dispatcher.InvokeAsync(() => { DeviceName.Text = device.NameOrDefault; });

      await SafeHandle(async () => await UpdateControlType(device));
      await SafeHandle(async () => await UpdateValveOffset(device));
      await SafeHandle(async () => await UpdateTotalizer(device));
      await SafeHandle(async () => await UpdateSetpointRamp(device));
      await SafeHandle(async () => await UpdatePIDType(device));
      await SafeHandle(async () => await UpdatePID(device));
      await SafeHandle(async () => await UpdateComposerBlends(device));
      // STP and NTP share one handler, so an exception in UpdateSTP skips UpdateNTP.
      await SafeHandle(async () => {
        await UpdateSTP(device);
        await UpdateNTP(device);
      });
      await SafeHandle(async () => await UpdateAveraging(device));
    }

    private async Task AddComposerBlend() {
      var selGas = ComposerAddBlendGasSelect.SelectedItem as Named<Gas>;
      // The blend takes the selected gas's ID, the typed name and every gas in NewMixtureGases.
      var blend = new ComposerGas(
        selGas.Value.ID,
        ComposerBlendNameTextBox.Text,
        NewMixtureGases.Select(z => z.Gas).ToImmutableList());

      var success = await ((Cyvira.Core.Commands.Gas)device.Gas).COMPOSER.AddBlend(blend);
      // Inputs are reset only when the device reports success; otherwise they stay for another
      // try.
      if (success) {
        NewMixtureGases.Clear();
        ComposerBlendNameTextBox.Clear();
        ComposerAddBlendGasPercentTextbox.Clear();
        ComposerAddBlendGasSelect.SelectedIndex = -1;
        CheckComposerAddMixtureValid();
      }
    }

    private void RemoveComposerBlendGas(Named<Gas> selGas, object o) {
      // Removes the first entry with a matching gas ID; First throws InvalidOperationException if
      // none matches.
      NewMixtureGases.Remove(NewMixtureGases.First(z => z.Gas.ID == selGas.Value.ID));
      CheckComposerAddMixtureValid();
    }

    private async Task WriteControlType(ControlType controlType) {
      // The setpoint source is written before the type, and only when one is selected; both
      // refreshes then reread the device state.
      if (SetpointSource.SelectedValue is Cyvira.Core.Data.SetpointSource source) {
        await device.Control.WriteSetpointSource(source);
      }
      await device.Control.WriteType(controlType);
      await device.DataFrame.Refresh();
      await device.Control.Refresh();
    }
  }
}
