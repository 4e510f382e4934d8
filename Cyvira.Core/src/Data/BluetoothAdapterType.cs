/*
 * Describes a Bluetooth adapter kind as a display name paired with a service GUID taken from
 * KnownServices.
 */
using System;

namespace Cyvira.Core.Data;

public class BluetoothAdapterType {
    // Known service types
    public static readonly Guid[] KnownServices = {
        Guid.Parse("c5e69884-105c-41a2-ab07-ecd590e24814"),
        Guid.Parse("0003abcd-0000-1000-8000-00805f9b0131"),
    };

    private BluetoothAdapterType(string name, Guid serviceID) {
        Name = name;
        ServiceID = serviceID;
    }

    public Guid ServiceID { get; }
    public string Name { get; }

    /// <summary>
    /// Equality needs the exact runtime type and compares only ServiceID, so the name plays no
    /// part.
    /// </summary>
    public override bool Equals(object? obj) {
        if (obj == null || obj.GetType() != typeof(BluetoothAdapterType)) {
            return false;
        }
        return ((BluetoothAdapterType)obj).ServiceID == ServiceID;
    }

    public override string ToString() {
        return Name;
    }

    public override int GetHashCode() {
        return ServiceID.GetHashCode();
    }

    /// <summary>
    /// Each access builds a new instance, so compare these with Equals rather than by reference.
    /// </summary>
    public static BluetoothAdapterType BlueGiga => new("BlueGiga", KnownServices[0]);
    public static BluetoothAdapterType USConverters => new("USConverters", KnownServices[1]);
}
