using Cyvira.Core.Data;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's alarm's gas's maximum allowed concentration.
    /// </summary>
    public class MixAlarmMaxValue : MixModuleValue<double>
    {
        /// <summary>
        /// Gas.
        /// </summary>
        public Gas Gas { get; }

        /// <summary>
        /// The gas is part of the value's identity, so alarms for different gases on one module are
        /// not treated as equal.
        /// </summary>
        public override object Structure => (base.Structure, Gas);

        public MixAlarmMaxValue(MixModuleReference mixModule, Gas gas) : base(mixModule)
        {
            Gas = gas;
        }

        protected override async Task<double> GetValueCore()
        {
            // The limit is stored in parts per billion and returned as a percentage.
            return (await MixModule.Require().MixAlarm.Limit.ResultOrRun(Gas, Option<(int, int)>.None, 3)).MaxPPB.PPBToPercent();
        }
    }
}
