/*
 * Base for BASIS-device leaf values: it holds the BASIS device source, and that source alone forms
 * the value's Structure.
 */
using Cyvira.Core.References;

namespace Cyvira.Core.Values.BASIS
{
    public abstract class BASISDeviceValue<T> : LeafUserValue<T>
    {
        public UserValue<BASISDeviceReference> Device { get; }

        public override object Structure => Device;

        public BASISDeviceValue(UserValue<BASISDeviceReference> device)
        {
            Device = device;
        }
    }
}
