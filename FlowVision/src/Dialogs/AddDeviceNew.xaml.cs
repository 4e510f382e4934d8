/*
 * Backs a window that combines a range-entry view model with an embedded wired-search control.
 * Connect must run first: it sets the DataContext, routes the select-ports command to SearchRange
 * and makes the embedded Cancel close the window. SearchRange copies the typed device-ID and baud
 * ranges into the wired search fields. On closing, the window calls the view model's scan toggle
 * and disconnects results whose GATT link is still open.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FlowVision.Model;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using FlowVision.ViewModels;

namespace FlowVision.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for AddDeviceNew.xaml
    /// </summary>
    public partial class AddDeviceNew : Window
    {
        public AddDeviceNew()
        {
            InitializeComponent();
        }


        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        /// <summary>
        /// The range typed in the top part goes to the port search of the lower part (AddDeviceWired),
        /// which scans the selected ports and adds the devices it finds. Call once.
        /// </summary>
        public void Connect(AppManagerFV manager)
        {
            var vm = new AddDeviceViewModel(manager);
            vm.SelectPorts = new RelayCommand(_ => SearchRange(vm));
            DataContext = vm;
            Wired.Connect(manager);
            // Clears the embedded control's own cancel command so Cancel closes this window
            // through the handler below instead.
            Wired.Cancel.Command = null;
            Wired.Cancel.Click += (sender, e) => Close();
        }

        private void SearchRange(AddDeviceViewModel vm)
        {
            // Without an enabled range or a typed end, the search covers one ID: start "A1" gives
            // "A1" to "A1".
            var end = vm.HasDeviceIDRange && !string.IsNullOrEmpty(vm.EndDeviceID) ? vm.EndDeviceID : vm.StartDeviceID;
            Wired.RadioAuto.IsChecked = true;
            // CODA devices take Modbus IDs in text boxes; other types select list items, matched
            // in upper case.
            if ((DeviceType)Wired.SearchConnectionType.SelectedValue == DeviceType.CODA)
            {
                Wired.SearchModbusIDStart.Text = vm.StartDeviceID;
                Wired.SearchModbusIDEnd.Text = end;
            }
            else
            {
                Wired.SearchDeviceIDStart.SelectedItem = vm.StartDeviceID?.ToUpperInvariant();
                Wired.SearchDeviceIDEnd.SelectedItem = end?.ToUpperInvariant();
            }
            Wired.SearchBaudRateStart.SelectedItem = vm.SelectedBaudStart;
            // Same fallback as the ID range: no baud range means start and end baud are equal.
            Wired.SearchBaudRateEnd.SelectedItem = vm.HasBaudRateRange && vm.SelectedBaudEnd.HasValue ? vm.SelectedBaudEnd.Value : vm.SelectedBaudStart;
            Keyboard.Focus(Wired.SearchConnections);
        }

        private void AddDeviceNew_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The cast needs Connect to have run, since Connect sets the DataContext.
            var vm = (AddDeviceViewModel) DataContext;
            
            // The connected list is taken before the scan toggle, so later changes to Results do
            // not affect which devices get disconnected.
            var connected = vm.Results.Where(x => x.Device.Gatt.IsConnected)
                .ToList();
            vm.ScanToggleAction(true);
            if (connected.Any())
            {
                foreach (var conn in connected)
                {
                    conn.Device.Gatt.Disconnect();
                }
            }
        }
    }
}
