using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's flow stop volume condition's upper volume.
    /// </summary>
    public class MixFlowStopVolumeValue : MixModuleValue<double>
    {
        public MixFlowStopVolumeValue(MixModuleReference mixModule) : base(mixModule) { }

        protected override async Task<double> GetValueCore()
        {
            // The result is NaN when the stop condition is not volume based. It throws when the
            // condition is volume based but has no volume.
            return (await MixModule.Require().MixControl.MixFlowStopVolume.ResultOrRun(Option<MixFlowStopVolume>.None, 3) is MixFlowStopUpperVolume upperVolume) ? upperVolume.UpperVolume.Value.RequireValue("Mix Flow Stop Upper Volume was missing.") : double.NaN;
        }
    }
}
