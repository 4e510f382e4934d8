/*
 * Writes a chosen gas to a device and reports it. Run resolves the device reference and branches
 * on its Type. BASIS and generic devices get a SetGasActionProgress, then a write of the gas
 * through their own gas accessor. CODA devices get only a NoGasOverrideProgress and no write. The
 * stored Gas appears in both the action's and the progress's Structure.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Values;
using Newtonsoft.Json.Linq;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading;

namespace Cyvira.Core.Actions.Devices
{
    /// <summary>
    /// Sets the current <see cref="Gas"/> of a <see cref="IDevice"/>.
    /// </summary>
    public class SetGasAction : DeviceAction
    {
        #region Properties
        /// <summary>
        /// The tuple keeps two actions apart when they target the same device but set different
        /// gases.
        /// </summary>
        public override object Structure => (base.Structure, Gas);

        public Gas Gas { get; }
        #endregion

        #region Constructors
        public SetGasAction(UserValue<DeviceReference> device, Gas gas) : base(device)
        {
            Gas = gas;
        }
        #endregion
        
        public override ActionSession Run(CancellationToken token) => new ActionSession(async progress =>
        {
            var device = (await Device.GetValue()).Require();

            if (device.Type == DeviceType.BASIS)
            {
                // Progress is pushed before the awaited write, so it is visible even when
                // WriteReadCurrent throws.
                progress.OnNext(new SetGasActionProgress(device, Gas));
                await ((BASISDevice)device).Gas.WriteReadCurrent(Gas);
            }
            else if (device.Type == DeviceType.CODA)
            {
                // No gas is written on this branch; the progress item is the whole result.
                progress.OnNext(new NoGasOverrideProgress(device));
            }
            else
            {
                progress.OnNext(new SetGasActionProgress(device, Gas));
                // Every type other than BASIS and CODA must be a Device instance here, or the cast
                // throws.
                await ((Device)device).Gas.WriteReadCurrent(Gas);
            }
        });
    }

    /// <summary>
    /// Pushes a warning that Coda devices cannot change their current gas.
    /// </summary>
    public class NoGasOverrideProgress : DeviceActionProgress
    {
        #region Properties
        public override string Message => "Changing gas types on CODA devices is not yet supported.";
        #endregion

        #region Constructors
        public NoGasOverrideProgress(IDevice device) : base(device)
        {
        }
        #endregion
    }
    /// <summary>
    /// The progress of running a <see cref="SetGasAction"/>.
    /// </summary>
    public class SetGasActionProgress : DeviceActionProgress
    {
        #region Properties
        public override string Message => "Changing Gas to " + Gas.Name + " on Device " + Device.NameOrDefault;

        public override object Structure => (base.Structure, Gas);

        public Gas Gas { get; }
        #endregion

        #region Constructors
        public SetGasActionProgress(IDevice device, Gas gas): base(device)
        {
            Gas = gas;
        }
        #endregion
    }
}
