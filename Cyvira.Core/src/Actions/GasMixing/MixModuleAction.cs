/*
 * Base for actions that target one mix module reference. The module is the action's structure, and
 * there are no child actions or values, so the tree walks in UserAction treat every mix module
 * action as a leaf.
 */
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Reactive.Linq;


namespace Cyvira.Core.Actions.GasMixing
{
    public abstract class MixModuleAction : UserAction
    {
        public MixModuleReference MixModule { get; }

        public override object Structure => MixModule;

        public MixModuleAction(MixModuleReference mixModule)
        {
            MixModule = mixModule;
        }

        public override ImmutableList<UserAction> GetActionChildren()
            => ImmutableList<UserAction>.Empty;

        public override ImmutableList<UserValue> GetValueChildren()
            => ImmutableList<UserValue>.Empty;
    }
}
