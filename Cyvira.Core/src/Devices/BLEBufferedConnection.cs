/*
 * Extends the buffered connection with an abstract, settable device ID that each Bluetooth LE
 * subclass must implement.
 */
using Cyvira.Core.Timing;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;

namespace Cyvira.Core.Devices
{
    public abstract class BLEBufferedConnection : BufferedConnection
    {
        public abstract string DeviceID
        {
            get;
            set;
        }
    }
}
