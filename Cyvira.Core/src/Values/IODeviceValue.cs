/*
 * Shared base for leaf values that read one channel of an I/O device; it stores the device
 * reference and channel, which together form its structure. The channel is not range-checked here,
 * and subclasses index with Channel - 1.
 */
using Cyvira.Core.References;

namespace Cyvira.Core.Values;

public abstract class IODeviceValue<T> : LeafUserValue<T>
{
    public IODeviceReference IODevice { get; }
    public int Channel { get; }

    public override object Structure => (IODevice, Channel);

    public IODeviceValue(IODeviceReference ioDevice, int channel)
    {
        IODevice = ioDevice;
        Channel = channel;
    }
}
