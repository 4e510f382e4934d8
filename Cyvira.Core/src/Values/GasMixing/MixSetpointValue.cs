using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's setpoint.
    /// </summary>
    public class MixSetpointValue : MixModuleValue<double>
    {
        public MixSetpointValue(MixModuleReference mixModule) : base(mixModule) { }

        protected override async Task<double> GetValueCore()
        {
            // This throws when the mixture reports no setpoint.
            return (await MixModule.Require().MixControl.Setpoint.ResultOrRun(Option<double>.None, 3)).Value.RequireValue("Mix Device Setpoint was missing.");
        }
    }
}
