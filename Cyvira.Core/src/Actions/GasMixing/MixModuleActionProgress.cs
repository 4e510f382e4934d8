/*
 * Base for progress reports about a resolved mix module. The module also serves as the report's
 * structure.
 */
using Cyvira.Core.Devices;

namespace Cyvira.Core.Actions.GasMixing
{
    public abstract class MixModuleActionProgress : ActionProgress
    {

        public MixModule MixModule { get; }

        public override object Structure => MixModule;

        public MixModuleActionProgress(MixModule mixModule)
        {
            MixModule = mixModule;
        }
    }
}
