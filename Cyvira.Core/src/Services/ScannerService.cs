/*
 * Wraps Bluetooth LE scanning in Rx observables: StartScan switches the forwarding of adapter
 * advertisements to a private event on and off, while Results and ResultCounts filter and count
 * what arrives through that event. TryGetDeviceModel sends text commands over a connection to work
 * out a device's model name.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using InTheHand.Bluetooth;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Cyvira.Core.Services
{
    public class ScannerService
    {
        public bool ShowAllResults
        {
            get;
            set;
        } = false;

        private int TotalResults
        {
            get;
            set;
        } = 0;
        private int NamedResults
        {
            get;
            set;
        } = 0;

        /// <summary>
        /// IDs already emitted by Results; StartScan clears it when called, so each device appears
        /// at most once per scan.
        /// </summary>
        private List<string> AddedIDs
        {
            get;
            set;
        } = new List<string>();

        private readonly Subject<bool> _isScanning = new Subject<bool>();
        public IObservable<bool> IsScanningChanged => _isScanning;

        private event EventHandler<BluetoothAdvertisingEvent> OnAdvertisementReceived;
        public IObservable<BluetoothAdvertisingEvent> BLEAdReceived
        {
            get
            {
                // Each subscription attaches its own handler to the private event and removes it
                // when disposed.
                var eventObservable = Observable.FromEventPattern<EventHandler<BluetoothAdvertisingEvent>, BluetoothAdvertisingEvent>(
                    x => OnAdvertisementReceived += x,
                    x => OnAdvertisementReceived -= x);

                return eventObservable.Select(x => x.EventArgs);
            }
        }
        /// <summary>
        /// Unless ShowAllResults is set, only devices whose name contains one of the three
        /// substrings pass; a null name counts as empty and is dropped.
        /// </summary>
        public IObservable<DeviceScanResult> Results => BLEAdReceived
                    .Where(x => x != null && x.Device != null)
                    .Where(x => !AddedIDs.Contains(x.Device.Id) && (ShowAllResults
                                ? x.Device != null
                                : (x.Device.Name ?? string.Empty).Contains("Cyvira")
                                    || (x.Device.Name ?? string.Empty).Contains("SPPv2")
                                    || (x.Device.Name ?? string.Empty).Contains("FP")))
                    .Select(x =>
                    {
                        // Recording the ID as the item passes is what keeps later advertisements
                        // from the same device out of the results.
                        AddedIDs.Add(x.Device.Id);
                        return x;
                    })
                    .Select(x => new DeviceScanResult(x));

        /// <summary>
        /// The counters are shared by all subscribers and reset only by StartScan; each item yields
        /// the running pair (total, named).
        /// </summary>
        public IObservable<(int, int)> ResultCounts => BLEAdReceived
            .Where(x => x.Device != null)
            .Distinct()
            .Select(x =>
            {
                TotalResults++;
                // An advertisement counts as named if either the device name or the
                // advertisement's own name is non-empty.
                if (!string.IsNullOrEmpty(x.Device.Name) || !string.IsNullOrEmpty(x.Name))
                {
                    NamedResults++;
                }
                return (TotalResults, NamedResults);
            });

        public IObservable<Unit> StartScan()
        {
            BluetoothLEScan scan = null;

            TotalResults = 0;
            NamedResults = 0;
            AddedIDs.Clear();

            return Observable.Create<Unit>(
                async observer =>
                {

                    // On an unavailable adapter the observer gets an error and no scan starts, yet
                    // a disposable is still returned, which is why scan can stay null.
                    var btAvailable = await Bluetooth.GetAvailabilityAsync();
                    if (!btAvailable)
                    {
                        observer.OnError(new Exception("Bluetooth adapter is unavailable"));
                    }
                    else
                    {
                        Bluetooth.AvailabilityChanged += (sender, args) =>
                        {
                            observer.OnError(new Exception("Bluetooth adapter is unavailable"));
                        };

                        // Inside the class the event name reads its current delegate, so only
                        // handlers attached before this point are connected; subscribe to Results
                        // or ResultCounts before subscribing to this observable.
                        Bluetooth.AdvertisementReceived += OnAdvertisementReceived;

                        _isScanning.OnNext(true);
                        scan = await Bluetooth.RequestLEScanAsync(new BluetoothLEScanOptions() { KeepRepeatedDevices = false });
                    }

                    // return the IDisposable that is returned when the IObservable subscribes - it runs
                    // the dispose delegate when the subscription to the IObservable is terminated
                    return Disposable.Create(new Action(() =>
                    {
                        // Disposing ends the sequence, stops the scan, reports that scanning
                        // stopped and detaches the forwarded handlers.
                        observer.OnCompleted();
                        scan?.Stop();

                        _isScanning.OnNext(false);
                        Bluetooth.AdvertisementReceived -= OnAdvertisementReceived;
                    }));
                }
            );
        }

        /// <summary>
        /// The default "*" targets whichever device answers; any other ID is prefixed to each
        /// command. The connection is disposed when the subscription ends.
        /// </summary>
        public IObservable<string> TryGetDeviceModel(Connection connection, string deviceID = "*")
        {
            return Observable.Create<string>(
                async observer =>
                {
                    var model = connection.GetType() == typeof(USConvertersConnection)
                                    ? "BLE-232 Adapter"
                                    : "BLE Device";
                    var response = string.Empty;
                    try
                    {
                        if (deviceID != "*")
                        {
                            // Verify that it is a Basis device
                            var testBasisResponse = await connection.Transact(deviceID + "R1");
                            // A reply containing INVALID is taken to mean a BASIS device, and the
                            // synthetic reply is parsed below like a real one.
                            if (testBasisResponse.Contains("INVALID"))
                            {
                                response = "Model Number BASIS";
                            }
                            else
                            {
                                response =
                                    await connection.Transact(deviceID + "??M4");
                            }
                        }
                        else
                        {
                            // Without an ID, the first character of the reply to "*" becomes the
                            // address for the model query.
                            var initialResponse =
                                await connection.Transact(deviceID);

                            if (!string.IsNullOrEmpty(initialResponse))
                            {
                                response =
                                    await connection.Transact($"{initialResponse[0] }??M4");
                            }
                        }

                        if (!string.IsNullOrEmpty(response) && response.Contains("Number"))
                        {
                            // The model is the last space-separated word, so "Model Number BASIS"
                            // gives BASIS.
                            model = response.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last();
                        }

                        observer.OnNext(model);
                        observer.OnCompleted();
                    }
                    catch (Exception e)
                    {
                        observer.OnError(e);
                    }

                    return Disposable.Create(connection.Dispose);
                }
            );
        }
    }
}
