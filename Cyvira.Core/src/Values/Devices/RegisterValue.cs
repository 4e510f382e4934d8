/*
 * Reads the register at Location from a generic device as a double, dispatching on device type to
 * the matching device class.
 */
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using System;
using System.Threading.Tasks;

namespace Cyvira.Core.Values.Devices
{
    public class RegisterValue : DeviceValue<double>
    {
        public int Location { get; }

        public override object Structure => (base.Structure, Location);

        public RegisterValue(UserValue<DeviceReference> device, int location) : base(device)
        {
            Location = location;
        }

        protected override async Task<double> GetValueCore()
        {
            var device = (await Device.GetValue()).Require();
            // Each branch casts to the concrete class for its type, and anything that is neither
            // BASIS nor CODA is treated as a Device; all branches return the read result's Value.
            switch (device.Type)
            {
                case DeviceType.BASIS: return (await ((BASISDevice)device).Registers.Read.Run(Location, 3)).Value;
                case DeviceType.CODA: return (await ((CODADevice)device).Registers.Read.Run(Location, 3)).Value;
                default: return (await ((Device)device).Registers.Read.Run(Location, 3)).Value;
            }
        }
    }
}
