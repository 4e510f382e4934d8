/*
 * Declares an empty abstract Connection subtype for Bluetooth LE connections; it adds no members.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Google.Protobuf;
using NLog;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;


namespace Cyvira.Core.Devices
{
    public abstract class BLEConnection : Connection
    {
    }
}
