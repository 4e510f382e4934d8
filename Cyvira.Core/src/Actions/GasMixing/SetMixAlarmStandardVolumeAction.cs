/*
 * Sets a mix module's alarm standard volume. It reads the current value's unit first so the
 * progress message can name it.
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
    public class SetMixAlarmStandardVolumeAction : MixModuleAction
    {
        public double StandardVolume { get; }

        /// <summary>
        /// The volume is part of the structure, which distinguishes actions that target the same
        /// module with different volumes.
        /// </summary>
        public override object Structure => (base.Structure, StandardVolume);

        public SetMixAlarmStandardVolumeAction(MixModuleReference mixModule, double standardVolume) : base(mixModule)
        {
            StandardVolume = standardVolume;
        }

        public override ActionSession Run(CancellationToken _)
            => new ActionSession(async progress =>
            {
                var mixModule = MixModule.Require();
                // The unit lookup is awaited before any progress is emitted, so if it throws, the
                // session errors without reporting a message.
                var unit = (await mixModule.MixAlarm.StandardVolume.ResultOrRun()).Info.Unit;

                progress.OnNext(new SetMixAlarmStandardVolumeActionProgress(mixModule, StandardVolume, unit));

                await mixModule.MixAlarm.StandardVolume.Run(StandardVolume);
            });
    }
}
