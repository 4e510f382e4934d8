using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's maximum flow.
    /// </summary>
    public class MixMaxFlowValue : MixModuleValue<double>
    {
        public MixMaxFlowValue(MixModuleReference mixModule) : base(mixModule) { }

        protected override async Task<double> GetValueCore()
        {
            // This throws when no maximum flow is reported. It reads the same MinMaxFlow result as
            // MixMinFlowValue.
            return (await MixModule.Require().Mix.MinMaxFlow.ResultOrRun(3)).max.Value.RequireValue("Mix Max Flow was missing.");
        }
    }
}
