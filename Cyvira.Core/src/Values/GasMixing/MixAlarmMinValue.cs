using Cyvira.Core.Data;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's alarm's gas's minimum allowed concentration.
    /// </summary>
    public class MixAlarmMinValue : MixModuleValue<double>
    {
        /// <summary>
        /// Gas.
        /// </summary>
        public Gas Gas { get; }

        /// <summary>
        /// The gas is part of the value's identity, so each gas's minimum is a distinct value.
        /// </summary>
        public override object Structure => (base.Structure, Gas);

        public MixAlarmMinValue(MixModuleReference mixModule, Gas gas) : base(mixModule)
        {
            Gas = gas;
        }

        protected override async Task<double> GetValueCore()
        {
            // The limit is stored in parts per billion and returned as a percentage.
            return (await MixModule.Require().MixAlarm.Limit.ResultOrRun(Gas, Option<(int, int)>.None, 3)).MinPPB.PPBToPercent();
        }
    }
}
