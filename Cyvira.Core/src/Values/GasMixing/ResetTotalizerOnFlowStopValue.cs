using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's ResetTotalizerOnFlowStop.
    /// </summary>
    public class ResetTotalizerOnFlowStopValue : MixModuleValue<bool>
    {
        public ResetTotalizerOnFlowStopValue(MixModuleReference mixModule) : base(mixModule) { }

        protected override async Task<bool> GetValueCore()
        {
            // The setting is read directly and returned as a bool, with no missing-value check.
            return await MixModule.Require().MixControl.ResetTotalizerOnFlowStop.ResultOrRun(Option<bool>.None, 3);
        }
    }
}
