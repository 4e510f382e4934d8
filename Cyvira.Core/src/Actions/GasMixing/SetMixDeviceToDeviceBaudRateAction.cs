/*
 * Sets a mix module's device-to-device baud rate. The integer is passed through as given, with no
 * range check here, after a progress report that names the rate.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading;


namespace Cyvira.Core.Actions.GasMixing
{
    public class SetMixDeviceToDeviceBaudRateAction : MixModuleAction
    {
        public int BaudRate { get; }

        /// <summary>
        /// Including the rate in the structure distinguishes otherwise identical actions on the
        /// same module.
        /// </summary>
        public override object Structure => (base.Structure, BaudRate);

        public SetMixDeviceToDeviceBaudRateAction(MixModuleReference mixModule, int baudRate) : base(mixModule)
        {
            BaudRate = baudRate;
        }

        public override ActionSession Run(CancellationToken _)
            => new ActionSession(async progress =>
            {
                var mixModule = MixModule.Require();

                progress.OnNext(new SetMixDeviceToDeviceBaudRateActionProgress(mixModule, BaudRate));

                await mixModule.Mix.DeviceToDeviceBaudRate.Run(BaudRate);
            });
    }
}
