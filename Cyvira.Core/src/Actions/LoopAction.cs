using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Collections.Immutable;

namespace Cyvira.Core.Actions
{
    /// <summary>
    /// Base of the loop actions: a list of child actions run repeatedly by the subclass.
    /// </summary>
    public abstract class LoopAction : UserAction
    {
        public ImmutableList<UserAction> Actions { get; }

        public override object Structure => Actions.Structural();

        protected LoopAction(ImmutableList<UserAction> actions)
        {
            Actions = actions;
        }

        public override ImmutableList<UserAction> GetActionChildren() => Actions;

        /// <summary>
        /// A condition loop's condition is its only value child; the other loops have none.
        /// </summary>
        public override ImmutableList<UserValue> GetValueChildren() =>
            this is LoopConditionAction loop
                ? ImmutableList.Create<UserValue>(loop.Condition)
                : ImmutableList<UserValue>.Empty;
    }
}
