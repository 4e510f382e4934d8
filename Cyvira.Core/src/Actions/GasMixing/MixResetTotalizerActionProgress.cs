/*
 * Fixed progress report for a totalizer reset on a mix module.
 */
using Cyvira.Core.Devices;

namespace Cyvira.Core.Actions.GasMixing
{
    public class MixResetTotalizerActionProgress : MixModuleActionProgress
    {

        public override string Message => "Resetting totalizer";

        public MixResetTotalizerActionProgress(MixModule mixModule) :
            base(mixModule)
        { }
    }

}
