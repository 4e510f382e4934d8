using Cyvira.Core.References;
using Cyvira.Core.Util;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values.GasMixing
{
    /// <summary>
    /// A programming type based on a mix module's mixture's UFVMOTTolerance.
    /// </summary>
    public class MixUFVMOTToleranceValue : MixModuleValue<double>
    {
        public MixUFVMOTToleranceValue(MixModuleReference mixModule) : base(mixModule) { }

        protected override async Task<double> GetValueCore()
        {
            // The tolerance is in seconds, widened from int to double.
            return await MixModule.Require().Mix.UFVMOTToleranceSecs.ResultOrRun(Option<int>.None, 3);
        }
    }
}
