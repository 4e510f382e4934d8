using Cyvira.Core.Data;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's control type.
    /// </summary>
    public class MixControlTypeValue : MixModuleValue<Statistic>
    {
        public MixControlTypeValue(MixModuleReference mixModule) : base(mixModule) { }

        protected override async Task<Statistic> GetValueCore()
        {
            // The result is the control type itself, returned as a Statistic, so the value names
            // what is being controlled rather than giving a number.
            return await MixModule.Require().MixControl.ControlType.ResultOrRun(Option<Statistic>.None, 3);
        }
    }
}
