using System.Linq;
using System.Windows;
using FlowVision.Model;
using Cyvira.Core.Data;
using Cyvira.Core.Enums;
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
        /// Each call replaces the view model.
        /// </summary>
        public void Connect(AppManagerFV manager)
        {
            DataContext = new AddDeviceViewModel(manager);
        }

        private void AddDeviceNew_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Connect must run before the window closes; otherwise DataContext is not an
            // AddDeviceViewModel and this cast fails.
            var vm = (AddDeviceViewModel) DataContext;
            
            // ToList takes the snapshot of connected devices before the scan is toggled, so later
            // changes to Results cannot alter which devices get disconnected.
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
