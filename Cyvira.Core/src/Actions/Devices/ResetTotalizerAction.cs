/*
 * Resets a device's totalizer and reports the attempt. Run resolves the device reference and
 * pushes the progress item first. It then dispatches on the device's Type to the CODA or generic
 * Device totalizer reset.
 */
using Cyvira.Core.References;
using Cyvira.Core.Devices;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading;

namespace Cyvira.Core.Actions.Devices
{
    /// <summary>
    /// Resets the totalizer of a <see cref="IDevice"/>.
    /// </summary>
    public class ResetTotalizerAction : DeviceAction
    {
        #region Constructors
        public ResetTotalizerAction(UserValue<DeviceReference> device) : base(device)
        {
        }
        #endregion
        
        public override ActionSession Run(CancellationToken token) => new ActionSession(async progress =>
        {
            var device = (await Device.GetValue()).Require();
            // The progress is pushed before any reset is awaited, so observers see the message
            // even if the reset later fails.
            progress.OnNext(new ResetTotalizerActionProgress(device));
            // Each cast assumes Type agrees with the runtime class; otherwise it throws
            // InvalidCastException.
            switch (device.Type)
            {
                case DeviceType.BASIS:
                    break;
                case DeviceType.CODA:
                    await ((CODADevice)device).Totalizer.Reset();
                    break;
                default:
                    await ((Device)device).Totalizer.Reset();
                    break;
            }
        });
    }

    /// <summary>
    /// The progress of running a <see cref="ResetTotalizerAction"/>.
    /// </summary>
    public class ResetTotalizerActionProgress : DeviceActionProgress
    {
        #region Properties
        public override string Message => "Resetting totalizer of Device " + Device.NameOrDefault;
        #endregion

        #region Constructors
        public ResetTotalizerActionProgress(IDevice device): base(device)
        {
        }
        #endregion
    }
}
