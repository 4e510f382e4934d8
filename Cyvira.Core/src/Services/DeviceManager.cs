/*
 * Keeps the set of devices through the inherited item manager and derives the list of
 * communication links from the devices' own connections plus extra connections that no device
 * needs to hold. The add and remove hooks keep that list coherent: a device with a similar
 * configuration is rejected, and a new device is given an already-managed similar connection.
 * Polling starts on add when the shared Polling flag is on and stops before removal. After
 * removal, a connection no longer listed is closed. Closed or dropped connections are announced
 * through OnConnectionRemoved, and toggling Polling starts or stops polling on every current
 * device.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Immutable;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using System.Reactive.Linq;
using Cyvira.Core.Util;
using System.Reactive.Subjects;
using System.Reactive;

namespace Cyvira.Core.Services
{
    public class DeviceManager : UniqueChangingItemManager<IDevice>
    {   
        /// <summary>
        /// Raised by RemoveExtraConnection, by CloseConnectionsOnPort for each matching link, and
        /// by AfterRemove when the removed device's connection is no longer listed.
        /// </summary>
        private readonly Subject<Connection> _OnConnectionRemoved =
            new Subject<Connection>();
        /// <summary>
        /// Connections held without a device; Connections and ConnectionsChanges merge these with
        /// the devices' connections.
        /// </summary>
        private readonly Signal<ImmutableList<Connection>> ExtraConnections =
            SignalUtil.Signal(ImmutableList<Connection>.Empty);

        /// <summary>
        /// Rebuilt on each device-list change, and Switch drops the streams of the previous list,
        /// so removed devices stop contributing status.
        /// </summary>
        public IObservable<ImmutableList<DevicePollingStatus>> PollingStatus =>
            DevicesChanges
            .Select(devices =>
                devices.Select(unique => unique.Value.PollingStatus).ToImmutableList().AnyLatest()
            ).Switch();

        public ImmutableList<Unique<IDevice>> Devices => Items;
        public IObservable<ImmutableList<Unique<IDevice>>> DevicesChanges => ItemsChanges;

        public IObservable<Connection> OnConnectionRemoved => 
            _OnConnectionRemoved.AsObservable();

        /// <summary>
        /// Recomputed from Devices and ExtraConnections on every read, so each call returns a fresh
        /// snapshot.
        /// </summary>
        public ImmutableList<Connection> Connections =>
            ConnectionsFor(Devices).Concat(ExtraConnections.Value).DistinctSimilar().ToImmutableList();

        /// <summary>
        /// Extra connections that have no Similar match among the devices' connections, such as one
        /// added before any device uses it.
        /// </summary>
        public ImmutableList<Connection> FloatingConnections =>
            ExtraConnections.Value.Where(x => 
                !ConnectionsFor(Devices).Any(y => x.Similar(y))).ToImmutableList();

        /// <summary>
        /// Emits when either the device list or the extra list changes. WithChanges is also given
        /// the merged Changes streams of every listed connection.
        /// </summary>
        public IObservable<ImmutableList<Connection>> ConnectionsChanges =>
            DevicesChanges
                .Select(ConnectionsFor)
                .CombineLatest(ExtraConnections.Values, 
                    (a, b) => a.Concat(b).ToImmutableList())
                .Select(xs => xs.DistinctSimilar().ToImmutableList())
                .WithChanges(xs => xs.Select(x => 
                        x.Changes.All()).Merge()
                );

        public Signal<bool> Polling { get; }

        public Locked<bool> ShowOnAdd { get; }

        protected override string Name => "Device";

        public DeviceManager() : base()
        {
            Polling =
                SignalUtil.Signal(true);
            // Throttle applies only the last value after 500 ms without changes, so toggling true,
            // false, true within 200 ms results in a single pass that starts polling.
            Polling.Values
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Subscribe(value =>
                {
                    // Task.Run keeps the subscriber callback from waiting on device I/O, and
                    // Queue.Run is the same path the add and remove operations use.
                    Task.Run(async () =>
                    {
                        await Queue.Run(async () =>
                        {
                            // Devices are handled one after another, each awaited before the next.
                            foreach (Unique<IDevice> device in Devices)
                            {
                                if (value)
                                    await device.Value.StartPolling(true);
                                else
                                    await device.Value.StopPolling();
                            }
                        });
                    });
                });

            ShowOnAdd = 
                LockedUtil.Locked(false);
        }

        /// <summary>
        /// The predicate narrows the candidates before the Similar test; null lets every device be
        /// considered.
        /// </summary>
        public Option<Unique<IDevice>> FindSimilar(IDevice device, 
            Func<Unique<IDevice>, bool> predicate = null) =>
            Devices.Where(predicate ?? ((_) => true))
                .TryFind(x => x.Value.Similar(device));

        public Option<C> FindSimilar<C>(C connection) where C : Connection =>
            Connections.OfType<C>().TryFind(x => x.Similar(connection));

        /// <summary>
        /// Tries to find a similar connection or returns the given one. Useful for finding an instance to use
        /// when connecting to a similar connection that already exists.
        /// </summary>
        public C FindSimilarOrKeep<C>(C connection) where C : Connection =>
            FindSimilar(connection).HasValue(out var found)
                ? found
                : connection;

        public bool Exists(Connection connection) =>
            Connections.Any(x => x.Similar(connection));

        public async Task AddExtraConnection(Connection connection)
        {
            await Queue.Run(() =>
            {
                // Passing through FindSimilarOrKeep means an instance already in use is stored
                // instead of a duplicate.
                ExtraConnections.Update(x => 
                    x.Add(FindSimilarOrKeep(connection)).DistinctSimilar().ToImmutableList());
            });
        }

        public async Task RemoveExtraConnection(Connection connection)
        {
            await Queue.Run(() =>
            {
                // Remove uses the list's equality rather than Similar, so a similar but different
                // instance leaves the list unchanged, yet the event is still raised.
                ExtraConnections.Update(x => x.Remove(connection));
                _OnConnectionRemoved.OnNext(connection);
            });
        }

        /// <summary>
        /// Connections are only closed here; they stay in Devices and ExtraConnections.
        /// </summary>
        public async Task CloseConnectionsOnPort(string comport)
        {
            await Queue.Run(async () =>
            {
                // Each device's polling is stopped before the port's links are closed below.
                foreach (var d in Devices)
                {
                    if (d.Value.Connection.Name.StartsWith(comport + " - ")) { 
                        await d.Value.StopPolling();
                    }
                }

                // Matches the port part of the name ("<port> - <baud>"), so a port whose name
                // begins with this one keeps its links.
                foreach (var x in Connections) {

                    if (x.Name.StartsWith(comport + " - "))
                    {
                        await x.Close();
                        _OnConnectionRemoved.OnNext(x);
                    }
                }
            });
        }

        protected override async Task BeforeAdd(Unique<IDevice> item)
        {
            // The new device is refused, and the message names the existing device's
            // configuration.
            if (FindSimilar(item.Value).HasValue(out var existing))
                throw new Exception(
                    "Device with same configuration (" + 
                    existing.Value.NameOrDefault + ") already exists.");

            // Devices configured for the same link end up sharing one Connection object, which the
            // instance checks in AfterRemove depend on.
            item.Value.Connection = FindSimilarOrKeep(item.Value.Connection);

            await Task.CompletedTask;
        }

        protected override async Task AfterAdd(Unique<IDevice> item)
        {
            // When Polling is off, this device starts polling only when the flag next turns on.
            if (Polling.Value)
                await item.Value.StartPolling(true);
        }

        protected override async Task BeforeRemove(Unique<IDevice> item) {
            if(item?.Value == null)
                return;

            // The original failure is replaced by a generic exception.
            try { await item.Value.StopPolling(); } 
                catch (Exception) { throw new Exception("Failed to stop polling on device."); }

            // Close bluegiga connection as needed
            if (item.Value.Connection is BlueGigaConnection bleConn)
                await bleConn.Close();
        }

        protected override async Task AfterRemove(Unique<IDevice> item) {
            if (item?.Value == null)
                return;

            // If newly closed connection, notify that it is removed
            try { 
                // The device has already left Devices here, so this checks whether any remaining
                // device or extra entry still holds this exact instance.
                if (!Connections.Contains(item.Value.Connection)) { 
                    await item.Value.Connection.Close();
                    _OnConnectionRemoved.OnNext(item.Value.Connection);
                }
            }
            catch (Exception) { throw new Exception("Failed to close connection on device."); }

            // Check if the devices removed were the last of the compatible baud rate devices
            try {
                // For a Modbus link flagged compatible-bauds-only, the flag stays true only if
                // some remaining pressure controller reports a version containing "-E" or "-P".
                // All remaining devices are scanned, not only those on this link.
                if (
                    item.Value.Connection is ModbusConnection mc &&
                    mc.CompatibleBaudsOnly.HasValue(out var compatibleOnly) && compatibleOnly == true)            
                {
                    bool StillCompatibleOnly = false;
                    foreach (var device in Devices) {
                        if (device.Value.Type == DeviceType.PressureController) {                        
                            var info = await ((Device)device.Value).ManufactureInfo.Read.Run(3);
                            if (info.Version.Original.Contains("-E") || info.Version.Original.Contains("-P"))
                                StillCompatibleOnly = true;
                        }
                    }

                    // This becomes false when no such controller remains, including when Devices
                    // is empty.
                    mc.CompatibleBaudsOnly = StillCompatibleOnly;
                }
            }
            catch (Exception) { throw new Exception("Failed to read from remaining devices on connection."); }
        }

        /// <summary>
        /// Gathers the given devices' connections, merging similar ones.
        /// </summary>
        private static ImmutableList<Connection> ConnectionsFor(
            ImmutableList<Unique<IDevice>> devices) =>
                devices
                    .Select(x => x.Value.Connection)
                    .DistinctSimilar().ToImmutableList();
    }
}
