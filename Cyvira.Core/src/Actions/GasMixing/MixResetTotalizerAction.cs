/*
 * Resets the totalizer of a mix module's device.
 */
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading;


namespace Cyvira.Core.Actions.GasMixing
{
    public class MixResetTotalizerAction : MixModuleAction
    {
        public MixResetTotalizerAction(MixModuleReference mixModule) : base(mixModule) { }

        public override ActionSession Run(CancellationToken _)
            => new ActionSession(async progress =>
            {
                // Resolution happens inside the session body, so it runs when the session is
                // subscribed, not when Run is called.
                var device = MixModule.Require();

                // Progress is emitted before the reset is awaited, so observers see the message
                // even if the reset fails.
                progress.OnNext(new MixResetTotalizerActionProgress(device));

                await device.Device.Totalizer.Reset();
            });
    }
}
