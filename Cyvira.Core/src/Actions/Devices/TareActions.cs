/*
 * Tares any device kind, choosing the tare call and the progress messages by the resolved device's
 * Type. BASIS and other devices tare first and then report one progress record. CODA reports a
 * start record, starts the tare, waits ten seconds, and then reports completion.
 */
using System.Collections.Immutable;
using System;
using System.Threading;
using System.Threading.Tasks;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Values;


namespace Cyvira.Core.Actions.Devices
{

    public class TareAction : DeviceAction
    {

        public TareAction(UserValue<DeviceReference> device) : base(device) { }

        public override ActionSession Run(CancellationToken token)            
            => new ActionSession(async (progress) =>
            {
                var device = (await Device.GetValue()).Require();

                // The order differs between branches. For BASIS and other devices the message
                // comes only after the tare call returns, so a failing tare emits nothing.
                if (device.Type == DeviceType.BASIS)
                {
                    await ((BASISDevice)device).Flow.Tare();
                    progress.OnNext(new TareActionProgress(device));
                }
                else if (device.Type == DeviceType.CODA)
                {
                    progress.OnNext(new TareActionStarting(device));
                    await ((CODADevice)device).Tare.StartTare();
                    // A fixed ten-second pause separates starting the tare from reporting it
                    // finished. The device is not polled, so completion is assumed after the wait.
                    await Task.Delay(TimeSpan.FromSeconds(10));
                    progress.OnNext(new TareActionCompleted(device));

                }
                else
                {
                    await ((Device)device).Tare.All();
                    progress.OnNext(new TareActionProgress(device));
                };

            });

    }

    public class TareActionProgress : DeviceActionProgress
    {
        public override string Message => $"Taring Device {Device.NameOrDefault}";

        public TareActionProgress(IDevice device) : base(device)
        { }
    }

    public class TareActionStarting : DeviceActionProgress
    {
        public override string Message => $"Starting tare operation on Device {Device.NameOrDefault}";

        public TareActionStarting(IDevice device) : base(device) { }
    }

    public class TareActionCompleted : DeviceActionProgress
    {
        public override string Message => $"Finished tare on Device {Device.NameOrDefault}";

        public TareActionCompleted(IDevice device) : base(device) { }
    }

}
