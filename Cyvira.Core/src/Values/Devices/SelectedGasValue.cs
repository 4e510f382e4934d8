/*
 * Reads the name of the gas a device currently has selected.
 */
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using System;
using System.Threading.Tasks;

namespace Cyvira.Core.Values.Devices
{
    public class SelectedGasValue : DeviceValue<string>
    {
        public override object Structure => base.Structure;

        public SelectedGasValue(UserValue<DeviceReference> device) : base(device)
        {
        }

        protected override async Task<string> GetValueCore()
        {
            var device = (await Device.GetValue()).Require();
            // The device is cast to Device whatever its type; the gas read passes 3, and only the
            // Name of the result is kept.
            return (await ((Device)device).Gas.ReadCurrent.Run(3)).Name;
        }
    }
}
