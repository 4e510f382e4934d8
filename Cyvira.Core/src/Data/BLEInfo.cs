/*
 * Holds a snapshot of one Bluetooth device with the GATT services and characteristics found on it.
 * It looks up an entry by UUID and throws when nothing matches instead of returning an empty
 * result.
 */
using Cyvira.Core.Util;
using InTheHand.Bluetooth;
using System;
using System.Collections.Immutable;
using static Cyvira.Core.Util.EnumerableUtil;

namespace Cyvira.Core.Data
{
    public class BLEInfo : IDisposable
    {
        public BluetoothDevice Device { get; }
        public ImmutableList<GattService> Services { get; }
        public ImmutableList<GattCharacteristic> Characteristics { get; }

        public BLEInfo (BluetoothDevice device, ImmutableList<GattService> services, ImmutableList<GattCharacteristic> characteristics)
        {
            Device = device;
            Services = services;
            Characteristics = characteristics;
        }
        public GattService FindService (Guid serviceID)
        {
            // Returns the first service whose Uuid equals serviceID. The lists are immutable, so
            // lookups see the set given at construction.
            if (!Services.TryFind (x => x.Uuid == serviceID).HasValue (out var service))
                throw new Exception ($"Service with ID ({serviceID}) does not exist.");

            return service;
        }

        public GattCharacteristic FindCharacteristic (Guid serviceID, Guid characteristicID)
        {
            // A characteristic matches only when both its own UUID and its parent service's UUID
            // agree, so the same characteristic UUID under two services is told apart.
            if (!Characteristics.TryFind (x => x.Service.Uuid == serviceID && x.Uuid == characteristicID).HasValue (out var characteristic))
                throw new Exception ($"Service with ID ({characteristicID}) does not exist.");

            return characteristic;
        }

        #region IDisposable Support
        private bool _disposedValue = false;

        public void Dispose()
        {
            Dispose (true);
        }

        protected virtual void Dispose (bool isDisposing)
        {
            if (!_disposedValue)
            {
                _disposedValue = true;
            }
        }
        #endregion
    }
}
