/*
 * Reads one channel of an I/O device's analog outputs through ResultOrRun with the minimum
 * timeout; Channel is 1-based, so channel 1 reads index 0.
 */
using System.Threading.Tasks;
using Cyvira.Core.References;

namespace Cyvira.Core.Values;

public class AnalogOutputValue : IODeviceValue<double>
{
    public AnalogOutputValue(IODeviceReference ioDevice, int channel) : base(ioDevice, channel)
    {
    }

    protected override async Task<double> GetValueCore()
    {
        return (await IODevice.Require().ReadAnalogOutputs.ResultOrRun(Timeouts.Min))[Channel - 1];
    }
}
