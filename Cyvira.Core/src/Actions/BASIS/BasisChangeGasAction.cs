/*
 * Switches the gas on a BASIS device. Run resolves the device, emits a progress record naming the
 * gas and the device, then awaits the gas write-and-read. Because the message comes first,
 * observers see it even if the write fails.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Values;

namespace Cyvira.Core.Actions.BASIS
{
    public class BASISChangeGasAction : BASISDeviceAction
    {
        public Gas Gas { get; }

        /// <summary>
        /// Pairs the base device with the gas, so two actions that differ only in gas yield
        /// different structure tuples.
        /// </summary>
        public override object Structure => (base.Structure, Gas);

        public BASISChangeGasAction(
            UserValue<BASISDeviceReference> device,
            Gas gas) : base(device)
        {
            Gas = gas;
        }

        public override ActionSession Run(System.Threading.CancellationToken token)
            => new ActionSession(async (progress) =>
            {
                var device = (await Device.GetValue()).Require();
                progress.OnNext(new BASISChangeGasActionProgress(device, Gas));
                await device.Gas.WriteReadCurrent(Gas);
            });
    }

    public class BASISChangeGasActionProgress : BASISDeviceActionProgress
    {

        public Gas Gas { get; }
        public override string Message 
            => "Changing Gas to " + Gas.Name + " on Device " + Device.NameOrDefault;

        public override object Structure => (base.Structure, Gas);

        public BASISChangeGasActionProgress(BASISDevice device, Gas gas) : base(device)
        {
            Gas = gas;
        }
    }

    
}
