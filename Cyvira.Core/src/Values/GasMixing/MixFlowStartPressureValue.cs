using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's flow start pressure condition's lower pressure.
    /// </summary>
    public class MixFlowStartPressureValue : MixModuleValue<double>
    {
        public MixFlowStartPressureValue(MixModuleReference mixModule) : base(mixModule) { }

        protected override async Task<double> GetValueCore()
        {
            // The result is NaN when the start condition is not lower-pressure based. It throws
            // when the condition is lower-pressure based but has no pressure.
            return (await MixModule.Require().MixControl.MixFlowStartPressure.ResultOrRun(Option<MixFlowStartPressure>.None, 3) is MixFlowStartLowerPressure lowerPressure) ? lowerPressure.LowerPressure.Value.RequireValue("Mix Flow Start Lower Pressure was missing.") : double.NaN;
        }
    }
}
