/*
 * Base classes shared by the device actions and their progress records. DeviceAction holds a
 * user-supplied reference to the target device and reports it as its Structure, so subclasses only
 * add Run and any extra settings. DeviceActionProgress carries the device a run actually resolved
 * and reports that device as its Structure.
 */
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Values;
using System.Collections.Immutable;

namespace Cyvira.Core.Actions.Devices
{
    /// <summary>
    /// The base class for actions that run on devices.
    /// </summary>
    public abstract class DeviceAction : UserAction
    {
        #region Properties
        public override object Structure => Device;

        public UserValue<DeviceReference> Device { get; }
        #endregion

        #region Constructors
        public DeviceAction(UserValue<DeviceReference> device)
        {
            Device = device;
        }
        #endregion

        /// <summary>
        /// Both child lists are the shared empty immutable instances, so a device action reports no
        /// nested actions or values.
        /// </summary>
        public override ImmutableList<UserAction> GetActionChildren() => ImmutableList<UserAction>.Empty;

        public override ImmutableList<UserValue> GetValueChildren() => ImmutableList<UserValue>.Empty;
    }

    /// <summary>
    /// The progress of running a <see cref="DeviceAction"/>.
    /// </summary>
    public abstract class DeviceActionProgress : ActionProgress
    {
        #region Properties
        public override object Structure => Device;

        public IDevice Device { get; }
        #endregion

        #region Constructors
        public DeviceActionProgress(IDevice device)
        {
            Device = device;
        }
        #endregion
    }
}
