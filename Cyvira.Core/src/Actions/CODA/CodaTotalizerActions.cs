/*
 * Three actions that reset, pause and resume the totalizer of a CODA device, each with its own
 * progress record. Every Run follows the same order: resolve the device, emit the progress
 * message, then await the one totalizer call, so the message appears even when the call fails.
 * None of them takes a value, so all keep the base's empty child lists and device-only Structure.
 */
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Values;

namespace Cyvira.Core.Actions.CODA
{
    /// <summary>
    /// Relies on CODADeviceAction for its device value, its empty child lists and its Structure.
    /// </summary>
    public class CODAResetTotalizerAction : CODADeviceAction
    {
        public CODAResetTotalizerAction(UserValue<CODADeviceReference> device) : base (device)
        {
        }

        public override ActionSession Run(System.Threading.CancellationToken token)
            => new ActionSession(async (progress) =>
            {
                var device = (await Device.GetValue()).Require();
                progress.OnNext(new CODAResetTotalizerActionProgress(device));
                await device.Totalizer.Reset();
            });
    }

    public class CODAResetTotalizerActionProgress : CODADeviceActionProgress
    {
        /// <summary>
        /// The progress types carry no data beyond the device; their messages differ only in the
        /// verb.
        /// </summary>
        public override string Message => $"Resetting totalizer of Device {Device.NameOrDefault}";

        public CODAResetTotalizerActionProgress(CODADevice device) : base(device)
        { }
    }

    public class CODAPauseTotalizerAction : CODADeviceAction
    {
        public CODAPauseTotalizerAction(UserValue<CODADeviceReference> device) : base (device)
        {
        }

        public override ActionSession Run(System.Threading.CancellationToken token)
            => new ActionSession(async (progress) =>
            {
                var device = (await Device.GetValue()).Require();
                progress.OnNext(new CODAPauseTotalizerActionProgress(device));
                await device.Totalizer.Pause();
            });
    }

    public class CODAPauseTotalizerActionProgress : CODADeviceActionProgress
    {
        public override string Message => $"Pausing totalizer of Device {Device.NameOrDefault}";

        public CODAPauseTotalizerActionProgress(CODADevice device) : base(device)
        { }
    }

    /// <summary>
    /// The counterpart of the pause action; it emits its message before calling Totalizer.Resume.
    /// </summary>
    public class CODAResumeTotalizerAction : CODADeviceAction
    {
        public CODAResumeTotalizerAction(UserValue<CODADeviceReference> device) : base (device)
        {
        }

        public override ActionSession Run(System.Threading.CancellationToken token)
            => new ActionSession(async (progress) =>
            {
                var device = (await Device.GetValue()).Require();
                progress.OnNext(new CODAResumeTotalizerActionProgress(device));
                await device.Totalizer.Resume();
            });
    }

    public class CODAResumeTotalizerActionProgress : CODADeviceActionProgress
    {
        public override string Message => $"Resuming totalizer of Device {Device.NameOrDefault}";

        public CODAResumeTotalizerActionProgress(CODADevice device) : base(device)
        { }
    }

}
