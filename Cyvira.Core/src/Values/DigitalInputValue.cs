/*
 * Reads one channel of an I/O device's digital inputs through ResultOrRun with the default
 * timeout; Channel is 1-based, so channel 1 reads index 0.
 */
using System.Threading.Tasks;
using Cyvira.Core.References;

namespace Cyvira.Core.Values;

public class DigitalInputValue : IODeviceValue<bool>
{
    public DigitalInputValue(IODeviceReference ioDevice, int channel) : base(ioDevice, channel)
    {
    }

    protected override async Task<bool> GetValueCore()
    {
        return (await IODevice.Require().ReadDigitalInputs.ResultOrRun(Timeouts.Default))[Channel - 1];
    }
}
