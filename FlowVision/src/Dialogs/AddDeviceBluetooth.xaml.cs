using System.Windows.Controls;

namespace FlowVision.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for AddDeviceBluetooth.xaml
    /// </summary>
    public partial class AddDeviceBluetooth: UserControl
    {
        

        /// <summary>
        /// The matching XAML holds only an empty Grid, so this control shows nothing yet.
        /// </summary>
        public AddDeviceBluetooth()
        {
            InitializeComponent();
        }
    }
}
