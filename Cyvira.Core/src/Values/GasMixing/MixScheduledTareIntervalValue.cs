using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's scheduled tare interval.
    /// </summary>
    public class MixScheduledTareIntervalValue : MixModuleValue<double>
    {
        public MixScheduledTareIntervalValue(MixModuleReference mixModule) : base(mixModule) { }

        protected override async Task<double> GetValueCore()
        {
            // The interval is in minutes, widened from int to double.
            return await MixModule.Require().Mix.ScheduledTareIntervalMins.ResultOrRun(Option<int>.None, 3);
        }
    }
}
