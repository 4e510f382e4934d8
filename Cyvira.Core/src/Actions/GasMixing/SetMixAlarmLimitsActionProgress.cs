/*
 * Progress report for setting a gas's mix alarm limits. The limits stay in PPB and are converted
 * to percent only for the message.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;

namespace Cyvira.Core.Actions.GasMixing
{
    public class SetMixAlarmLimitsActionProgress : MixModuleActionProgress
    {
        public Gas Gas { get; }
        public int MinPPB { get; }
        public int MaxPPB { get; }

        /// <summary>
        /// Each limit passes through NumUtil.PPBToPercent and is then formatted with
        /// ToStringFull(0) before a percent sign is appended.
        /// </summary>
        public override string Message =>
            $"Setting Mix Alarm Limit for Gas {Gas} to min " + NumUtil.PPBToPercent(MinPPB).ToStringFull(0) + "%" +
            $", max " + NumUtil.PPBToPercent(MaxPPB).ToStringFull(0) + "%";

        public override object Structure => (base.Structure, Gas, MinPPB, MaxPPB);

        public SetMixAlarmLimitsActionProgress(MixModule mixModule, Gas gas, int minPPB, int maxPPB)
            : base(mixModule)
        {
            Gas = gas;
            MinPPB = minPPB;
            MaxPPB = maxPPB;
        }
    }
}
