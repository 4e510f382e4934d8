/*
 * Reads the gas currently selected on a device and reports it as one progress item whose message
 * gives the gas name and ID. Run resolves the device reference only when the session runs. BASIS
 * devices are read through their own gas accessor and all others through the generic Device
 * accessor. The progress is emitted only after the read has completed.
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
    /// Reads and displays the <see cref="Gas"/> of a <see cref="IDevice"/>.
    /// </summary>
    public class DisplayGasAction : DeviceAction
    {
        #region Properties
        public override object Structure => Device;
        #endregion

        #region Constructors
        public DisplayGasAction(UserValue<DeviceReference> device) : base(device)
        {
        }
        #endregion
        
        public override ActionSession Run(CancellationToken token) => new ActionSession(async progress =>
        {
            var device = (await Device.GetValue()).Require();
            // Any type other than BASIS, CODA included, takes the generic branch and must
            // therefore be a Device instance, or the cast throws.
            if (device.Type == DeviceType.BASIS)
                progress.OnNext(new DisplayGasActionProgress(device, await ((BASISDevice)device).Gas.ReadCurrent.ResultOrRun()));
            else
                progress.OnNext(new DisplayGasActionProgress(device, await ((Device)device).Gas.ReadCurrent.ResultOrRun()));
        });
    }

    /// <summary>
    /// The progress of running a <see cref="DisplayGasAction"/>.
    /// </summary>
    public class DisplayGasActionProgress : DeviceActionProgress
    {
        #region Properties
        public override string Message => $"Selected Gas of Device {Device.NameOrDefault}: {Gas.Name} ({Gas.ID})";

        public override object Structure => Gas;

        public Gas Gas { get; }
        #endregion

        #region Constructors
        public DisplayGasActionProgress(IDevice device, Gas gas): base(device)
        {
            Gas = gas;
        }
        #endregion
    }
}
