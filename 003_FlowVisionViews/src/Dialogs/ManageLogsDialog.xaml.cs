using Cyvira.WPF.Util;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Util;
using Cyvira.Core.Logs;
using FlowVision.Model;

namespace FlowVision.Views.Dialogs
{
    public partial class ManageLogsDialog : Window
    {
        /// <summary>
        /// Readonly, so the same collection instance stays for the dialog's lifetime.
        /// </summary>
        private readonly ObservableCollection<Named<Unique<Log>>> LogItems = new ObservableCollection<Named<Unique<Log>>>();
        public ManageLogsDialog()
        {
            // Must run before touching Logs, LogName or the buttons, which stay null until the
            // XAML loads.
            InitializeComponent();
        }
    }
}
