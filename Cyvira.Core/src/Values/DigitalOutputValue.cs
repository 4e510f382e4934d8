/*
 * Reads one channel of an I/O device's digital outputs through ResultOrRun with the minimum
 * timeout; Channel is 1-based, so channel 1 reads index 0.
 */
using System.Threading.Tasks;
using Cyvira.Core.References;

namespace Cyvira.Core.Values;

public class DigitalOutputValue : IODeviceValue<bool>
{
    public DigitalOutputValue(IODeviceReference ioDevice, int channel) : base(ioDevice, channel)
    {
    }

    protected override async Task<bool> GetValueCore()
    {
        return (await IODevice.Require().ReadDigitalOutputs.ResultOrRun(Timeouts.Min))[Channel - 1];
    }
}
