/*
 * Shared bases for actions aimed at one BASIS device. The action holds a user value that resolves
 * to a device reference, and its progress type holds the resolved device. Both expose that device
 * as their Structure, and the action reports no child actions or child values.
 */
using System.Collections.Immutable;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Values;

namespace Cyvira.Core.Actions.BASIS
{
    public abstract class BASISDeviceAction : UserAction
    {
        public UserValue<BASISDeviceReference> Device { get; }

        public override object Structure => Device;

        public BASISDeviceAction(UserValue<BASISDeviceReference> device)
        {
            Device = device;
        }

        public override ImmutableList<UserAction> GetActionChildren() => ImmutableList<UserAction>.Empty;
        public override ImmutableList<UserValue> GetValueChildren() => ImmutableList<UserValue>.Empty;
    }

    public abstract class BASISDeviceActionProgress : ActionProgress
    {
        public BASISDevice Device { get; }
        public override object Structure => Device;

        public BASISDeviceActionProgress(BASISDevice device)
        {
            Device = device;
        }
    }

}
