/*
 * Shared bases for actions aimed at one CODA device, mirroring the BASIS pair. The action holds a
 * user value that resolves to a CODA device reference and has no child actions or values. Its
 * progress type holds the resolved device, and both expose that device as Structure.
 */
using System.Collections.Immutable;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Values;

namespace Cyvira.Core.Actions.CODA
{
    public abstract class CODADeviceAction : UserAction
    {
        public UserValue<CODADeviceReference> Device { get; }

        public override object Structure => Device;

        public CODADeviceAction(UserValue<CODADeviceReference> device)
        {
            Device = device;
        }

        public override ImmutableList<UserAction> GetActionChildren() => ImmutableList<UserAction>.Empty;

        public override ImmutableList<UserValue> GetValueChildren() => ImmutableList<UserValue>.Empty;
    }

    public abstract class CODADeviceActionProgress : ActionProgress
    {
        public CODADevice Device { get; }
        public override object Structure => Device;

        public CODADeviceActionProgress(CODADevice device)
        {
            Device = device;
        }
    }

}
