/*
 * Writes one analog output channel of an IO device with a computed voltage. Run resolves the
 * device and evaluates Value, then reports progress with the value and a " V" suffix. It then
 * reads the analog outputs back from the device and replaces only the chosen channel.
 */
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Threading;

namespace Cyvira.Core.Actions
{
    /// <summary>
    /// Evaluates Value (volts) and writes it to one analog output, keeping the others as last written.
    /// </summary>
    public class AnalogOutputAction : IODeviceAction
    {
        public UserValue<double> Value { get; }

        public override object Structure => (base.Structure, Value);

        public AnalogOutputAction(IODeviceReference ioDevice, int channel, UserValue<double> value)
            : base(ioDevice, channel)
        {
            Value = value;
        }

        public override ImmutableList<UserValue> GetValueChildren() => ImmutableList.Create<UserValue>(Value);

        public override ActionSession Run(CancellationToken token)
            => new ActionSession(async progress =>
            {
                var device = IODevice.Require();
                var value = await Value.GetValue();
                progress.OnNext(new IODeviceActionProgress(device, Channel, value.ToStringFull() + " V"));
                // The outputs are read back before the update, so only this channel is replaced on
                // freshly read values. The lambda ignores the channel's old value and returns the
                // evaluated one.
                await device.ReadAnalogOutputs.Run();
                device.UpdateAnalogOutput(Channel, _ => value);
            });
    }
}
