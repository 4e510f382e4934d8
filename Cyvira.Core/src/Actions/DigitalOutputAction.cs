/*
 * Writes one digital output channel of an IO device from a boolean expression, reporting the value
 * before the write.
 */
using Cyvira.Core.References;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Threading;

namespace Cyvira.Core.Actions
{
    /// <summary>
    /// Evaluates Value and writes it to one digital output, keeping the other outputs as read.
    /// </summary>
    public class DigitalOutputAction : IODeviceAction
    {
        public UserValue<bool> Value { get; }

        public override object Structure => (base.Structure, Value);

        public DigitalOutputAction(IODeviceReference ioDevice, int channel, UserValue<bool> value)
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
                // bool.ToString gives "True" or "False", which is the text shown in the progress
                // message.
                progress.OnNext(new IODeviceActionProgress(device, Channel, value.ToString()));
                // The digital outputs are read back first. Then only this channel is replaced, by
                // a lambda that ignores its old value.
                await device.ReadDigitalOutputs.Run();
                device.UpdateDigitalOutput(Channel, _ => value);
            });
    }
}
