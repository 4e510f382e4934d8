/*
 * Parses four fixed GUIDs once, for a service and its send, receive and configuration identifiers,
 * and shares them with every derived adapter connection.
 */
using System;
using System.Runtime.CompilerServices;

namespace Cyvira.Core.Devices
{
    public abstract class BLEAdapterConnection : BLEBufferedConnection
    {
        protected static readonly Guid BLEService = Guid.Parse("0003ABCD-0000-1000-8000-00805F9B0131");
        protected static readonly Guid BLESendData = Guid.Parse("00031202-0000-1000-8000-00805f9b0130");
        protected static readonly Guid BLEReceiveData = Guid.Parse("00031201-0000-1000-8000-00805f9b0130");
        protected static readonly Guid BLEConfiguration = Guid.Parse("00031203-0000-1000-8000-00805f9b0130");
    }
}
