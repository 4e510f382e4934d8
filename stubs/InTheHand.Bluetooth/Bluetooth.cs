// Stand-in for InTheHand.BluetoothLE (not served by NuGet): this machine has no Bluetooth adapter, so nothing is ever found.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace InTheHand.Bluetooth
{
    public static class Bluetooth
    {
        /// <summary>
        /// Handlers added to either event are dropped, so no advertisement or availability change
        /// is ever raised, unlike the library, which raises them from the platform's adapter.
        /// </summary>
        public static event EventHandler<BluetoothAdvertisingEvent> AdvertisementReceived { add { } remove { } }
        public static event EventHandler AvailabilityChanged { add { } remove { } }

        /// <summary>
        /// Always false here; the library reports whether a usable adapter is present.
        /// </summary>
        public static Task<bool> GetAvailabilityAsync()
        {
            return Task.FromResult(false);
        }
        /// <summary>
        /// The options are ignored, and the returned scan never reports anything; its Stop does
        /// nothing.
        /// </summary>
        public static Task<BluetoothLEScan> RequestLEScanAsync(BluetoothLEScanOptions options)
        {
            return Task.FromResult(new BluetoothLEScan());
        }
    }

    public class BluetoothLEScanOptions
    {
        public bool AcceptAllAdvertisements { get; set; }
        public bool KeepRepeatedDevices { get; set; }
    }

    public class BluetoothLEScan
    {
        internal BluetoothLEScan()
        {
        }

        public void Stop()
        {
        }
    }

    public class BluetoothAdvertisingEvent : EventArgs
    {
        private BluetoothAdvertisingEvent()
        {
        }

        public BluetoothDevice Device { get; }
        public string Name { get; }
        public short Rssi { get; }
        public BluetoothUuid[] Uuids { get; }
        public IReadOnlyDictionary<BluetoothUuid, byte[]> ServiceData { get; }
    }

    public class BluetoothDevice
    {
        private BluetoothDevice()
        {
        }

        public string Id { get; }
        public string Name { get; }
        public RemoteGattServer Gatt { get; }
        public event EventHandler GattServerDisconnected { add { } remove { } }

        /// <summary>
        /// Always null here, whatever the ID, where the library looks the device up on the
        /// platform.
        /// </summary>
        public static Task<BluetoothDevice> FromIdAsync(string bluetoothDeviceId)
        {
            return Task.FromResult<BluetoothDevice>(null);
        }
    }

    public class RemoteGattServer
    {
        private RemoteGattServer()
        {
        }

        public BluetoothDevice Device { get; }
        public bool IsConnected => false;

        /// <summary>
        /// Connecting always fails here with PlatformNotSupportedException instead of opening a
        /// GATT connection, and IsConnected stays false.
        /// </summary>
        public Task ConnectAsync()
        {
            return Task.FromException(new PlatformNotSupportedException("No Bluetooth adapter."));
        }
        public void Disconnect()
        {
        }
        public Task<List<GattService>> GetPrimaryServicesAsync()
        {
            return Task.FromResult(new List<GattService>());
        }
    }

    public class GattService
    {
        private GattService()
        {
        }

        public BluetoothUuid Uuid { get; }

        public Task<IReadOnlyList<GattCharacteristic>> GetCharacteristicsAsync()
        {
            return Task.FromResult<IReadOnlyList<GattCharacteristic>>(new List<GattCharacteristic>());
        }
    }

    public class GattCharacteristic
    {
        private GattCharacteristic()
        {
        }

        public BluetoothUuid Uuid { get; }
        public GattService Service { get; }
        public GattCharacteristicProperties Properties { get; }
        public event EventHandler<GattCharacteristicValueChangedEventArgs> CharacteristicValueChanged { add { } remove { } }

        public Task StartNotificationsAsync()
        {
            return Task.FromException(new PlatformNotSupportedException("No Bluetooth adapter."));
        }
        public Task<byte[]> ReadValueAsync()
        {
            return Task.FromException<byte[]>(new PlatformNotSupportedException("No Bluetooth adapter."));
        }
        public Task WriteValueWithoutResponseAsync(byte[] value)
        {
            return Task.FromException(new PlatformNotSupportedException("No Bluetooth adapter."));
        }
    }

    public class GattCharacteristicValueChangedEventArgs : EventArgs
    {
        private GattCharacteristicValueChangedEventArgs()
        {
        }

        public byte[] Value { get; }
    }

    [Flags]
    public enum GattCharacteristicProperties
    {
        Notify = 16,
    }

    public readonly struct BluetoothUuid
    {
        public BluetoothUuid(Guid value)
        {
            Value = value;
        }

        public Guid Value { get; }

        public static implicit operator Guid(BluetoothUuid uuid) => uuid.Value;
        public static implicit operator BluetoothUuid(Guid value) => new BluetoothUuid(value);

        public override bool Equals(object obj) => obj is BluetoothUuid other && other.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }
}
