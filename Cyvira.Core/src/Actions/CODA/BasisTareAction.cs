/*
 * Tares a BASIS device through its flow commands. Run resolves the device, emits a progress record
 * naming it, then awaits the flow tare. The message is emitted before the tare, so it appears even
 * if the tare fails.
 */
using System;
using System.Collections.Immutable;
using Cyvira.Core.Actions.BASIS;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Values;

namespace Cyvira.Core.Actions.CODA
{
    public class BASISTareAction : BASISDeviceAction
    {
        public BASISTareAction(UserValue<BASISDeviceReference> device) : base(device) { }

        public override ActionSession Run(System.Threading.CancellationToken token)
            => new ActionSession(async (progress) =>
            {
                var device = (await Device.GetValue()).Require();
                progress.OnNext(new BASISTareActionProgress(device));
                await device.Flow.Tare();
            });

    }
    public class BASISTareActionProgress : BASISDeviceActionProgress
    {
        public override string Message => $"Taring Device {Device.NameOrDefault}";

        public BASISTareActionProgress(BASISDevice device) : base(device)
        { }
    }
}
