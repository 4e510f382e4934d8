/*
 * Reads a CODA register at a fixed location as a double, resolving the device source again on each
 * read.
 */
using Cyvira.Core.References;
using System.Threading.Tasks;

namespace Cyvira.Core.Values.CODA
{

    public class CODARegisterValue : CODADeviceValue<double>
    {
        public int Location { get; }

        /// <summary>
        /// Pairs the device source with Location, so values at different registers of the same
        /// device differ in Structure.
        /// </summary>
        public override object Structure => (base.Structure, Location);

        public CODARegisterValue(UserValue<CODADeviceReference> device, int location) : base(device)
        {
            Location = location;
        }

        protected override async Task<double> GetValueCore()
        {
            var device = (await Device.GetValue()).Require();
            return await device.ReadFloat(Location);
        }
    }
}
