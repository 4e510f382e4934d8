/*
 * Wraps a Bluetooth device found while scanning so its name, model, serial and signal strength can
 * be shown and refreshed. One constructor builds it from an advertisement and works out the
 * adapter type from the advertised service IDs. The other builds it from a known device, type and
 * values. TryQueryDeviceInfo then opens a connection class that matches AdapterType, sends text
 * queries and takes Model and Serial from the replies. Each property setter raises
 * PropertyChanged, so a bound view updates as those replies arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Cyvira.Core.Annotations;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using InTheHand.Bluetooth;

namespace Cyvira.Core.Data
{
    public class DeviceScanResult : INotifyPropertyChanged
    {
        private BluetoothAdapterType _adaptertype;
        private IReadOnlyDictionary<BluetoothUuid, byte[]> _serviceData;
        private string _serial;

        private string _name;
        private string _model;
        private int _rssi;
        private BluetoothDevice _device;
        private bool _isUpdatingModel;
        private bool _isUpdatingSerial;

        public DeviceScanResult(BluetoothAdvertisingEvent device)
        {
            // The adapter counts as USConverters if its service ID is among the advertised UUIDs
            // or among the service-data keys; any other advertisement is treated as BlueGiga.
            if (!device.Uuids.ToList().Contains(BluetoothAdapterType.USConverters.ServiceID) &&
                !device.ServiceData.Keys.Select(x => x.Value).ToList().Contains(BluetoothAdapterType.USConverters.ServiceID))
            {
                AdapterType = BluetoothAdapterType.BlueGiga;
            }
            else
            {
                AdapterType = BluetoothAdapterType.USConverters;
            }

            Device = device.Device;

            // The device's own name wins, then the advertisement's name, and "Unnamed" is used
            // when both are null or empty.
            Name = string.IsNullOrEmpty(device.Device.Name) ? string.IsNullOrEmpty(device.Name) ? "Unnamed" : device.Name : device.Device.Name;
            // Model starts out as the device ID until TryQueryDeviceInfo finds a model number.
            Model = device.Device.Id;
            ServiceData = device.ServiceData;

            Serial = "";

            Rssi = device.Rssi;
        }

        /// <summary>
        /// Any connect failure is written to the console and then rethrown, so the caller still
        /// sees it.
        /// </summary>
        public async Task TryConnect()
        {
            try
            {
                await Device.Gatt.ConnectAsync();


            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }


        }


        /// <summary>
        /// Every exception is caught, so a failed query leaves Model and Serial with their earlier
        /// values. The using block disposes the connection on success and on failure.
        /// </summary>
        public async Task TryQueryDeviceInfo()
        {
            BLEConnection conn;

            if (Equals(AdapterType, BluetoothAdapterType.USConverters))
            {
                conn = new USConvertersConnection(Device.Id);
            }
            else
            {
                conn = new BlueGigaConnection(Device.Id);
            }

            try
            {
                using (conn)
                {
                    string response = "";
                    // The reply to these two line terminators is discarded. Only the replies to
                    // the model and serial queries are parsed.
                    await conn.Transact($"{conn.NewLine}{conn.NewLine}");

                    // The flag is true only while the model query is in flight, so a view can show
                    // progress.
                    IsUpdatingModel = true;

                    response = await conn.Transact("*??M4");

                    if (!string.IsNullOrEmpty(response))
                    {
                        if (response.Contains("Number"))
                        {
                            // A reply is used only if it contains "Number". Its last
                            // space-separated token becomes the model, so "Model Number X1" gives
                            // "X1".
                            Model = response.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Last();
                        }
                    }

                    IsUpdatingModel = false;

                    IsUpdatingSerial = true;

                    response = await conn.Transact("*??M5");

                    if (!string.IsNullOrEmpty(response))
                    {
                        if (response.Contains("Number"))
                        {
                            // This is parsed the same way as the model, with "SN" in front. A last
                            // token of "123" gives "SN123".
                            Serial = "SN" + response.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                .Last();
                        }
                    }


                    IsUpdatingSerial = false;
                }
            }
            catch (Exception)
            {
                // Both flags are cleared here so that an exception midway cannot leave either one
                // stuck at true.
                IsUpdatingSerial = false;
                IsUpdatingModel = false;
            }
        }



        /// <summary>
        /// Name is not set by this constructor and stays null. Serial defaults to empty.
        /// </summary>
        public DeviceScanResult(BluetoothDevice device, BluetoothAdapterType type, int rssi = 0, string model = "",
            string serial = "")
        {
            AdapterType = type;

            Device = device;

            // A non-empty model argument wins. If device.Name is empty, the name of Gatt.Device is
            // used when that is not null; otherwise the result is "BLE-232 Adapter" for
            // USConverters and "BLE Device" for other types. If device.Name is set, "BLE232" maps
            // to "BLE-232 Adapter" and any other name maps to "BLE Device".
            Model = string.IsNullOrEmpty(model) ? string.IsNullOrEmpty(device.Name) ? device.Gatt.Device != null ? device.Gatt.Device.Name : type.Equals(BluetoothAdapterType.USConverters) ? "BLE-232 Adapter" : "BLE Device" : device.Name == "BLE232" ? "BLE-232 Adapter" : "BLE Device" : model;

            Serial = serial;

            Rssi = rssi;
        }

        public BluetoothAdapterType AdapterType
        {
            get => _adaptertype;
            set
            {
                _adaptertype = value;
                // The change is announced as "Type", not "AdapterType", so bindings on AdapterType
                // do not see it.
                OnPropertyChanged("Type");
            }
        }

        public IReadOnlyDictionary<BluetoothUuid, byte[]> ServiceData
        {
            get => _serviceData;
            set
            {
                _serviceData = value;
                OnPropertyChanged("ServiceData");
            }
        }


        public string Serial
        {
            get => _serial;
            set
            {
                _serial = value;
                OnPropertyChanged("Serial");
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// DeviceName and DeviceId read straight through to Device and raise no change
        /// notifications of their own.
        /// </summary>
        public string DeviceName => Device.Name;

        public string DeviceId => Device.Id;

        public string Model
        {
            get => _model;
            set
            {
                _model = value;
                OnPropertyChanged("Model");
            }
        }

        public int Rssi
        {
            get => _rssi;
            set
            {
                _rssi = value;
                OnPropertyChanged("Rssi");
            }
        }

        public BluetoothDevice Device
        {
            get => _device;
            set
            {
                _device = value;
                OnPropertyChanged("Device");
            }
        }

        public bool IsUpdatingModel
        {
            get => _isUpdatingModel;
            set
            {
                _isUpdatingModel = value;
                OnPropertyChanged("IsUpdatingModel");
            }
        }

        public bool IsUpdatingSerial
        {
            get => _isUpdatingSerial;
            set
            {
                _isUpdatingSerial = value;
                OnPropertyChanged("IsUpdatingSerial");
            }
        }

        
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
