/*
 * Sets the minimum and maximum mix alarm limits for one gas on a mix module. The pair is checked
 * at construction and sent together on run.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading;


namespace Cyvira.Core.Actions.GasMixing
{
    public class SetMixAlarmLimitsAction : MixModuleAction
    {
        public Gas Gas { get; }
        public int MinPPB { get; }
        public int MaxPPB { get; }

        public override object Structure => (base.Structure, Gas, MinPPB, MaxPPB);

        public SetMixAlarmLimitsAction(MixModuleReference mixModule, Gas gas, int minPPB, int maxPPB) : base(mixModule)
        {
            // Equal limits are allowed; only a min greater than the max is rejected. For example,
            // min 500 and max 400 throws before any property is set.
            if (minPPB > maxPPB)
                throw new ArgumentException($"{nameof(MinPPB)} must be less than or equal to {nameof(MaxPPB)}.");

            Gas = gas;
            MinPPB = minPPB;
            MaxPPB = maxPPB;
        }

        public override ActionSession Run(CancellationToken _)
            => new ActionSession(async progress =>
            {
                var mixModule = MixModule.Require();

                progress.OnNext(new SetMixAlarmLimitsActionProgress(mixModule, Gas, MinPPB, MaxPPB));

                // Both limits go to the module's alarm in a single call, as a (min, max) tuple for
                // the given gas, after progress has been reported.
                await mixModule.MixAlarm.Limit.Run(Gas, (MinPPB, MaxPPB));
            });
    }
}
