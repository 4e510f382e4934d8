/*
 * Discovers nearby Bluetooth LE converters and publishes each one once per scan session through
 * the Results stream, while IsScanning reports when scanning starts or fails. Start waits for
 * Bluetooth to become available, attaches the advertisement handler and requests a scan; Stop ends
 * the scan and clears the set of reported device IDs so the next session reports the same devices
 * again. Each advertisement is probed by briefly connecting over GATT and checking its primary
 * services. The remaining helpers query a connected converter for its model and ID, and gather its
 * services and characteristics.
 */
using System;
using System.Collections.Immutable;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using InTheHand.Bluetooth;

using Cyvira.Core.Data;
using Cyvira.Core.Util;
using Cyvira.Core.Devices;

namespace Cyvira.Core.Services
{
    // BLEScanner - Responsible for finding all available BLE converters in the area.
    public static class BLEScanner
    {
        /// <summary>
        /// Emits true once a scan has started, and false on Stop, on a failed availability check or
        /// on a failed scan request; as an Rx Subject it does not replay, so subscribers see only
        /// later changes.
        /// </summary>
        private static readonly Subject<bool> _isScanning = new Subject<bool>(); // When the scanner starts/stops
        public static IObservable<bool> IsScanning => _isScanning;
        private static readonly Subject<DeviceScanResult> _results = new Subject<DeviceScanResult>(); // Results from the scanner
        public static IObservable<DeviceScanResult> Results => _results;

        /// <summary>
        /// A non-null value marks a scan as running, which makes a second Start return early and
        /// lets Stop do its work.
        /// </summary>
        private static BluetoothLEScan Scanner; // Actual scanner instance
        /// <summary>
        /// IDs already reported in the current session; the scan keeps repeated devices, so without
        /// this list the same converter would be reported again.
        /// </summary>
        private static readonly List<string> ResultDeviceIDs = new List<string>();
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Probes each advertising device once: connects its GATT server if needed, reads the
        /// primary service UUIDs, reports the device if any UUID is a known converter service, then
        /// disconnects.
        /// </summary>
        private static async void AdvertisementReceived(object sender, BluetoothAdvertisingEvent e)
        {
            // Check to see if this is a valid device with the right characteristics
            if (e.Device != null && !ResultDeviceIDs.Contains(e.Device.Id))
            {
                // A failure while probing a device skips only that device; the scanner keeps
                // running.
                try
                {
                    if (e.Device.Gatt != null && !e.Device.Gatt.IsConnected)
                        await e.Device.Gatt.ConnectAsync();
                    var services = (await e.Device.Gatt.GetPrimaryServicesAsync()).Select(x => x.Uuid.Value);
                    // The ID is checked again because a repeated advertisement from the same
                    // device may have finished its probe while this one was awaiting.
                    if (services.Any(id => BluetoothAdapterType.KnownServices.Contains(id)) && !ResultDeviceIDs.Contains(e.Device.Id))
                    {
                        ResultDeviceIDs.Add(e.Device.Id);
                        // A device that exposes the USConverters service ID is typed as
                        // USConverters, and any other known service leads to BlueGiga.
                        var adapterType = services.Contains(BluetoothAdapterType.USConverters.ServiceID) ? BluetoothAdapterType.USConverters : BluetoothAdapterType.BlueGiga;
                        var model = "";
                        var ID = "";

                        var result = new DeviceScanResult(e.Device, adapterType, e.Rssi, model, ID);
                        _results.OnNext(result);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to probe BLE device {deviceID}", e.Device.Id);
                }
                finally
                {
                    // Runs after both success and failure, so a probe never leaves the device
                    // connected.
                    if (e.Device.Gatt != null && e.Device.Gatt.IsConnected)
                        e.Device.Gatt.Disconnect();
                }
            }
        }

        public static void Stop()
        {
            // If no scanner exists, skip this
            if (Scanner == null)
                return;

            // Stop the scanner and set it to null
            Scanner.Stop();


            // Unsubscribe from advertisement events
            Bluetooth.AdvertisementReceived -= AdvertisementReceived;

            Scanner = null;
            // Clearing here lets a later Start report devices that were already seen.
            ResultDeviceIDs.Clear();

            _isScanning.OnNext(false);
        }
        public static async void Start()
        {
            // If a scanner already exists, skip this
            if (Scanner != null)
                return;
            // Polls every 500 ms until Bluetooth reports available; if the check throws, false is
            // published and the loop retries without the delay.
            var available = false;
            ResultDeviceIDs.Clear();
            while (!available)
            {
                try
                {
                    // Make sure device has bluetooth
                    available = await Bluetooth.GetAvailabilityAsync();
                    await Task.Delay(500);
                }
                catch (Exception)
                {
                    _isScanning.OnNext(false);
                }
            }

            // The handler is attached before the scan is requested so that advertisements arriving
            // as soon as scanning begins are handled.
            try
            {
                // Begin scanning for advertisements
                Bluetooth.AdvertisementReceived += AdvertisementReceived;
                // Start the scanner
                Scanner = await Bluetooth.RequestLEScanAsync(new BluetoothLEScanOptions()
                {
                    AcceptAllAdvertisements = true,
                    KeepRepeatedDevices = true
                });


                // Scanner started
                _isScanning.OnNext(true);
            }
            catch (Exception)
            {
                _isScanning.OnNext(false);
            }

        }

        /// <summary>
        /// Falls back to a name based on the connection type. With an explicit ID, it sends
        /// ID+"R1"; a reply containing "INVALID" yields "Model Number BASIS", and otherwise it
        /// sends ID+"??M4". With "*", the first character of the reply to "*" becomes the ID.
        /// </summary>
        public static async Task<string> TryGetDeviceModel(Connection connection, string deviceID = "*")
        {
            var model = connection.GetType() == typeof(USConvertersConnection) ? "BLE-232 Adapter" : "BLE Device";
            var response = string.Empty;

            try
            {
                if (deviceID != "*")
                {
                    if ((await connection.Transact(deviceID + "R1")).Contains("INVALID"))
                    {
                        response = "Model Number BASIS";
                    }
                    else
                    {
                        response = await connection.Transact(deviceID + "??M4");
                    }
                }
                else
                {
                    var foundID = await connection.Transact(deviceID);
                    if (!string.IsNullOrEmpty(foundID))
                    {
                        response = await connection.Transact(string.Format("{0}??M4", foundID[0]));
                    }
                }

                // A reply containing "Number" gives its last space-separated token, so "Model
                // Number BASIS" becomes "BASIS".
                if (!string.IsNullOrEmpty(response) && response.Contains("Number"))
                {
                    model = response.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last();
                }
                return model;
            }
            catch (Exception)
            {
                return model;
            }
        }
        /// <summary>
        /// Sends "*" and takes the first character of the reply; an empty reply or any exception
        /// gives "A".
        /// </summary>
        public static async Task<string> TryGetDeviceID(Connection connection)
        {
            try
            {
                var result = await connection.Transact("*");
                if (string.IsNullOrEmpty(result))
                    return "A";
                return result.Substring(0, 1);
            }
            catch (Exception)
            {
                return "A";
            }
        }

        public static async Task<ImmutableList<GattService>> GetServices(BluetoothDevice device)
        {
            // Grab all GATT services for the provided device
            var services = await device.Gatt.GetPrimaryServicesAsync();
            // A null or empty service list is treated as a failed read, so callers get at least
            // one service or an exception.
            if (services == null || !services.Any())
                throw new Exception("Failed to get services for device (" + device.Id + ").");
            return services.ToImmutableList();
        }
        public static async Task<ImmutableList<GattCharacteristic>> GetCharacteristics(BluetoothDevice device, ImmutableList<GattService> services)
        {
            // Grab all GATT characteristics in the available services, and start sending notifications whenever possible
            var characteristics = new List<GattCharacteristic>();
            // Any service without characteristics aborts the whole call with an exception.
            foreach (var service in services)
            {
                var serviceCharacteristics = await service.GetCharacteristicsAsync();
                if (serviceCharacteristics == null || !serviceCharacteristics.Any())
                    throw new Exception("Failed to get characteristics for device (" + device.Id + ").");
                characteristics.AddRange(serviceCharacteristics);
            }
            // Notifications start one at a time, only after every service has been read, and only
            // on characteristics with the Notify property.
            foreach (var characteristic in characteristics)
            {
                if ((characteristic.Properties & GattCharacteristicProperties.Notify) != 0)
                    await characteristic.StartNotificationsAsync();
            }
            return characteristics.ToImmutableList();
        }
    }
}
