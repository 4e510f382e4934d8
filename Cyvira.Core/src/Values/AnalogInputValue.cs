/*
 * Reads one channel of an I/O device's analog inputs through ResultOrRun with the default timeout;
 * Channel is 1-based, so channel 1 reads index 0.
 */
using System.Threading.Tasks;
using Cyvira.Core.References;

namespace Cyvira.Core.Values;

public class AnalogInputValue : IODeviceValue<double>
{
    public AnalogInputValue(IODeviceReference ioDevice, int channel) : base(ioDevice, channel)
    {
    }

    protected override async Task<double> GetValueCore()
    {
        return (await IODevice.Require().ReadAnalogInputs.ResultOrRun(Timeouts.Default))[Channel - 1];
    }
}
