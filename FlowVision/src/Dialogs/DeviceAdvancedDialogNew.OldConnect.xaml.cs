/*
 * Opens an async handle to the chosen device and then fills the advanced-settings dialog from it.
 * The units panel is shown or hidden from the device version, and the panel changes are queued on
 * the window's dispatcher without being awaited. Six setting reads then run concurrently. Control
 * types are the one pair whose order matters, so the available types are read before the selected
 * type.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;
using FlowVision.ViewModel.Dialog;
using Cyvira.Core;
using Cyvira.Core.Data;
using FlowVision.ViewModel.Devices;
using Task = System.Threading.Tasks.Task;
using System.Threading.Tasks;
using System.Windows.Interop;
using static FlowVision.ViewModel.Devices.WindowsBluetoothClient;
using System.Runtime.CompilerServices;
using Telerik.Windows.Controls.Docking;

namespace FlowVision.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for DeviceAdvancedDialogNew.xaml
    /// </summary>
    public partial class DeviceAdvancedDialogNew : Window
    {
        public async Task Connect(AppManagerFV manager, Unique<IDevice> unique)
        {
            AsyncDevice device = await AsyncDevice.OpenDevice(unique.Value);

            {
                //Version
                Cyvira.Core.Data.DeviceVersion version = unique.Value.GetVersion();
#pragma warning disable 4014
                // The UI change is queued on the window's dispatcher and not awaited, so Connect
                // goes on to the setting reads before the panel changes.
                Dispatcher.InvokeAsync(() => UnitsPanel.Visibility = version.Is6VPlus ? Visibility.Visible : Visibility.Collapsed);
#pragma warning restore 4014
            }

            Func<Task>[] updates =
            {
                async () => await UpdateValveOffset(device),
                async () => await UpdateEEPROM(device),
                async () => await UpdateAutoTare(device),
                async () => await UpdateUnits(device),
                async () => await UpdateSetpointSource(device),
                async () =>
                {
                    // These two are awaited in order inside one lambda, so UpdateControlType
                    // starts only after UpdateAvailableControlTypes finishes, while the pair still
                    // runs alongside the other updates.
                    await UpdateAvailableControlTypes(device);
                    await UpdateControlType(device);
                },
            };

            // Every update starts at once, and the await completes when all have finished; an
            // exception from any of them surfaces here.
            await Task.WhenAll(updates.Select(update => update()));
        }

        void ShowStandardPanels(bool stpAvailable, bool ntpAvailable)
        {
#pragma warning disable 4014
            // Not awaited, so callers return before the two panels change.
            Dispatcher.InvokeAsync(() =>
            {
                STPPanel.Visibility = stpAvailable ? Visibility.Visible : Visibility.Collapsed;
                NTPPanel.Visibility = ntpAvailable ? Visibility.Visible : Visibility.Collapsed;
            });
#pragma warning restore 4014
        }
    }
}
