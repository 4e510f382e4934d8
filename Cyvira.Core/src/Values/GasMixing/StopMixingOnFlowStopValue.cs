using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's StopMixingOnFlowStop.
    /// </summary>
    public class StopMixingOnFlowStopValue : MixModuleValue<bool>
    {
        public StopMixingOnFlowStopValue(MixModuleReference mixModule) : base(mixModule) { }

        protected override async Task<bool> GetValueCore()
        {
            // The setting is read directly and returned as a bool, with no missing-value check.
            return await MixModule.Require().MixControl.StopMixingOnFlowStop.ResultOrRun(Option<bool>.None, 3);
        }
    }
}
