/*
 * Progress report for a device-to-device baud rate change.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;

namespace Cyvira.Core.Actions.GasMixing
{
    public class SetMixDeviceToDeviceBaudRateActionProgress : MixModuleActionProgress
    {
        public int BaudRate { get; }

        /// <summary>
        /// The rate prints as a plain integer, e.g. 9600 gives "Setting Device-Device Baud Rate to
        /// 9600".
        /// </summary>
        public override string Message => $"Setting Device-Device Baud Rate to {BaudRate}";

        public override object Structure => (base.Structure, BaudRate);

        public SetMixDeviceToDeviceBaudRateActionProgress(MixModule mixModule, int baudRate)
            : base(mixModule)
        {
            BaudRate = baudRate;
        }
    }
}
