using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's flow stop pressure condition's upper pressure.
    /// </summary>
    public class MixFlowStopPressureValue : MixModuleValue<double>
    {
        public MixFlowStopPressureValue(MixModuleReference mixModule) : base(mixModule) { }

        protected override async Task<double> GetValueCore()
        {
            // The result is NaN when the stop condition is not upper-pressure based. It throws
            // when the condition is upper-pressure based but has no pressure.
            return (await MixModule.Require().MixControl.MixFlowStopPressure.ResultOrRun(Option<MixFlowStopPressure>.None, 3) is MixFlowStopUpperPressure upperPressure) ? upperPressure.UpperPressure.Value.RequireValue("Mix Flow Stop Upper Pressure was missing.") : double.NaN;
        }
    }
}
