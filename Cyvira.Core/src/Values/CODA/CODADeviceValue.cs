/*
 * Base for CODA-device leaf values: it keeps the CODA device source, which alone serves as the
 * value's Structure.
 */
using Cyvira.Core.References;

namespace Cyvira.Core.Values.CODA
{
    public abstract class CODADeviceValue<T> : LeafUserValue<T>
    {
        public UserValue<CODADeviceReference> Device { get; }

        public override object Structure => Device;

        public CODADeviceValue(UserValue<CODADeviceReference> device)
        {
            Device = device;
        }
    }
}
