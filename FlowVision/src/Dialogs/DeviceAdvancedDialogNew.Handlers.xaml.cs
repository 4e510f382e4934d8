/*
 * Event handlers and helpers for the advanced device dialog. They delete the device after
 * confirmation, show and remove composer gas mixtures, build a pending mixture from gases and
 * percentages, flag ID and baud changes, and toggle the PID integral input. They share the partial
 * class's manager, device, unique, mc and NewMixtureGases state. Each handler that changes the
 * pending mixture or its selection then re-runs CheckComposerAddMixtureValid.
 */
using Cyvira.Core;
using Cyvira.Core.Commands;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.WPF;
using FlowVision.Model;
using FlowVision.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace FlowVision.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for DeviceAdvancedDialogNew.xaml
    /// </summary>
    public partial class DeviceAdvancedDialogNew : Window
    {
        public async Task DeleteDeviceAsync()
        {
            try
            {
                if (manager.MessageManager.ShowYesNo("Deleting a Device will remove any windows displaying it and cause any existing Logs, Scripts, or Events that use this Device to produce errors. Continue?", "Confirm").Yes)
                {
                    // Polling is stopped only for a connected device, before it is removed from
                    // the manager.
                    if (device.IsConnected)
                        await device.StopPolling();
                    await manager.DeviceManager.Remove(unique.ID);
                    // The dialog closes only after removal succeeds; focus then returns to the
                    // main window.
                    Close();
                    App.Current.MainWindow.Focus();
                }
            }
            catch (Exception ex)
            {
                // A failure from StopPolling or Remove lands here and is reported, and the dialog
                // stays open.
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to delete Device."), "Message");
            }
        }

        private void ComposerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckComposerAddMixtureValid();
        }

        private bool IsCurrentBaudRate(int baud)
        {
            return baud == mc.BaudRate;
        }

        private ImmutableList<ComposerGasViewModel> ToComposerGasViewModels(ImmutableList<ComposerGas> gases)
        {
            return gases.Select(CreateComposerGasViewModel).ToImmutableList();
        }

        private ComposerGasViewModel CreateComposerGasViewModel(ComposerGas gas)
        {
            return new ComposerGasViewModel(gas, o =>
            {
                // The remove callback returns at once; the confirmation and the blend removal run
                // in a thread-pool task.
                Task.Run(async () =>
                {
                    if (manager.MessageManager.ShowYesNo("Remove this mixture from the device?", "Confirm").Yes)
                        await ((Cyvira.Core.Commands.Gas)device.Gas).COMPOSER.RemoveBlend(gas.ID);
                });
            });
        }

        private void ShowComposerBlends(ImmutableList<ComposerGasViewModel> blends)
        {
            ComposerBlendsListView.ItemsSource = blends;
            NoMixturesPanel.Visibility = blends.Any() ? Visibility.Collapsed : Visibility.Visible;
            // The add-blend panel is hidden once 20 or more blends are listed.
            ComposerAddBlendPanel.Visibility = blends.Count >= 20 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void FillRemainingPercent(object sender, RoutedEventArgs e)
        {
            double total = NewMixtureGases.Sum(z => z.Gas.Percent);
            // Truncating rather than rounding keeps the filled value at or below the true
            // remainder, e.g. total 33.337 gives 66.663, then 6666.3, truncated to 6666, shown as
            // 66.66.
            ComposerAddBlendGasPercentTextbox.Text = total >= 100d ? "0" : NumUtil.ToStringPlaces(Math.Truncate((100d - total) * 100d) / 100d, 2, false);
        }

        private void AddGasToMixture(object sender, RoutedEventArgs e)
        {
            var selGas = ComposerAddBlendGasSelect.SelectedItem as Named<Cyvira.Core.Data.Gas>;
            // Unparseable percent text adds nothing, but the add button is still disabled and
            // validity rechecked below.
            if (double.TryParse(ComposerAddBlendGasPercentTextbox.Text, out double percent))
            {
                NewMixtureGases.Add(new ComposedGasViewModel(new ComposedGas(selGas.Value.ID, selGas.Name, percent), o =>
                {
                    // The first entry with this gas ID is removed, so repeated entries of one gas
                    // go one per click.
                    NewMixtureGases.Remove(NewMixtureGases.First(z => z.Gas.ID == selGas.Value.ID));
                    CheckComposerAddMixtureValid();
                }));
            }
            ComposerAddGasButton.IsEnabled = false;
            CheckComposerAddMixtureValid();
        }

        private void IDSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Set on any ID selection change and not cleared in this handler.
            IDChangedSinceConnected = true;
        }

        private void BaudSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BaudChangedSinceConnected = true;
        }

        private bool IsOtherDeviceOnSameConnection(Unique<IDevice> other)
        {
            // Devices count as other only if the connection name matches and the display name
            // differs, so a same-named device on that connection is excluded.
            return other.Value.Connection.Name == device.Connection.Name && other.Value.NameOrDefault != device.NameOrDefault;
        }

        public void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var selectedType = PIDTypes.SelectedValue;
                PIDType value;
                // Any selection that is not a PIDType, such as null, returns and leaves visibility
                // unchanged.
                if (selectedType is PIDType)
                    value = (PIDType)selectedType;
                else
                    return;
                IValue.Visibility = value == PIDType.PDDI ? Visibility.Visible : Visibility.Collapsed;
                ILabel.Visibility = value == PIDType.PDDI ? Visibility.Visible : Visibility.Collapsed;
                if (string.IsNullOrWhiteSpace(IValue.Text))
                    IValue.Text = "0";
            }
            catch (Exception ex)
            {
                manager.MessageManager.ShowOK(ExceptionUtil.CombinedMessage(ex, "Failed to read PID."), "Message");
            }
        }
    }
}
