/*
 * Keeps the list of IO devices through the inherited item manager and starts IO device detection
 * on construction. Each device starts polling after it is added and stops before it is removed.
 * Status combines the status streams of the current devices.
 */
using System;
using System.Linq;
using System.Collections.Immutable;
using Cyvira.Core.Devices;
using Cyvira.Core.IO;
using Cyvira.Core.Util;
using System.Reactive.Linq;
using System.Reactive;
using System.Threading.Tasks;

namespace Cyvira.Core.Services
{
    public class IODeviceManager : UniqueChangingItemManager<IODevice>
    {
        /// <summary>
        /// Switch limits the combined status to the latest device list.
        /// </summary>
        public IObservable<ImmutableList<IODeviceStatus>> Status =>
            IODevicesChanges
                .Select(devices =>
                    devices.Select(unique => unique.Value.Status).ToImmutableList().AnyLatest()
                ).Switch();

        public ImmutableList<Unique<IODevice>> IODevices => Items;
        public IObservable<ImmutableList<Unique<IODevice>>> IODevicesChanges => ItemsChanges;
            
        protected override string Name => "IO Device";

        public IODeviceManager()
        {
            IODevice.StartDetecting();
        }

        protected override Task AfterAdd(Unique<IODevice> item) =>
            TaskUtil.From(item.Value.StartPolling);

        protected override async Task BeforeRemove(Unique<IODevice> item) => 
            await item.Value.StopPolling();
    }
}
