/*
 * Holds the Add Device window's state: the device ID and baud-rate range fields that the window
 * binds to and that the externally set SelectPorts command can read, plus a Bluetooth scan whose
 * results stream into Results on the WPF thread. Each range property raises PropertyChanged
 * through Set so bound controls update. The running scan is held as one disposable that
 * ScanToggleAction creates and disposes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Cyvira.Core.Data;
using Cyvira.Core.Services;
using Cyvira.WPF.Util;
using FlowVision.Model;

namespace FlowVision.ViewModels
{
    /// <summary>
    /// State of the Add Device window: the ID and baud range typed in AddDeviceWiredNew, which
    /// SelectPorts hands on to the port search, and the results of the Bluetooth scan.
    /// </summary>
    public class AddDeviceViewModel : INotifyPropertyChanged
    {
        private readonly AppManagerFV Manager;
        private readonly ScannerService Scanner = new ScannerService();
        /// <summary>
        /// Non-null exactly while a scan runs; disposing it ends both the result feed and the scan
        /// subscription together.
        /// </summary>
        private IDisposable Scan;
        private bool _HasDeviceIDRange;
        private bool _HasBaudRateRange;
        private int _SelectedBaudStart = 19200;
        private int? _SelectedBaudEnd;

        public event PropertyChangedEventHandler PropertyChanged;

        public AddDeviceViewModel(AppManagerFV manager)
        {
            Manager = manager;
        }

        public ObservableCollection<DeviceScanResult> Results { get; } = new ObservableCollection<DeviceScanResult>();
        public IList<int> BaudRates { get; } = Cyvira.Core.Util.BaudRates.Standard;
        public string StartDeviceID { get; set; } = "A";
        public string EndDeviceID { get; set; }
        public ICommand SelectPorts { get; set; }

        public bool HasDeviceIDRange
        {
            get { return _HasDeviceIDRange; }
            set { Set(ref _HasDeviceIDRange, value); }
        }

        public bool HasBaudRateRange
        {
            get { return _HasBaudRateRange; }
            set { Set(ref _HasBaudRateRange, value); }
        }

        public int SelectedBaudStart
        {
            get { return _SelectedBaudStart; }
            set { Set(ref _SelectedBaudStart, value); }
        }

        public int? SelectedBaudEnd
        {
            get { return _SelectedBaudEnd; }
            set { Set(ref _SelectedBaudEnd, value); }
        }

        /// <summary>
        /// Starts a Bluetooth scan that fills Results, or stops the running one; stop only stops.
        /// </summary>
        public void ScanToggleAction(bool stop)
        {
            // A call while scanning stops the scan whatever stop is; stop=true with no scan
            // running does nothing.
            if (Scan != null || stop)
            {
                Scan?.Dispose();
                Scan = null;
                return;
            }
            // Old results are cleared so each scan starts from an empty list.
            Results.Clear();
            // Results are added on the WPF thread because Results is a bound ObservableCollection;
            // a StartScan error becomes a message box, while completion does nothing, so Scan
            // stays set until the next toggle.
            Scan = new CompositeDisposable(
                Scanner.Results.ObserveOnWPF().Subscribe(Results.Add),
                Scanner.StartScan().ObserveOnWPF().Subscribe(_ => { }, e => Manager.MessageManager.ShowOK(e.Message, "Message")));
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Raises PropertyChanged on every assignment, even when the value is unchanged;
            // CallerMemberName supplies the calling property's name.
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
