/*
 * Tares a CODA device. Run resolves the device, emits a progress record naming it, then awaits
 * StartTare on the device's tare commands. The action ends once that call returns and emits no
 * completion record.
 */
using System;
using System.Collections.Immutable;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Values;

namespace Cyvira.Core.Actions.CODA
{
    public class CODATareAction : CODADeviceAction
    {
        public CODATareAction(UserValue<CODADeviceReference> device) : base(device) { }

        public override ActionSession Run(System.Threading.CancellationToken token)
            => new ActionSession(async (progress) =>
            {
                var device = (await Device.GetValue()).Require();
                progress.OnNext(new CODATareActionProgress(device));
                await device.Tare.StartTare();
            });
    }

    public class CODATareActionProgress : CODADeviceActionProgress
    {
        public override string Message => $"Taring Device {Device.NameOrDefault}";

        public CODATareActionProgress(CODADevice device) : base(device)
        { }
    }
}
