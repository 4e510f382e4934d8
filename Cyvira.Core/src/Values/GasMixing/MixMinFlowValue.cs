using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's minimum flow.
    /// </summary>
    public class MixMinFlowValue : MixModuleValue<double>
    {
        public MixMinFlowValue(MixModuleReference mixModule) : base(mixModule) { }

        protected override async Task<double> GetValueCore()
        {
            // This throws when no minimum flow is reported. It reads the same MinMaxFlow result as
            // MixMaxFlowValue.
            return (await MixModule.Require().Mix.MinMaxFlow.ResultOrRun(3)).min.Value.RequireValue("Mix Min Flow was missing");
        }
    }
}
