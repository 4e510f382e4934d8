/*
 * Repeats its child actions while a boolean user value holds. The condition is re-evaluated before
 * each pass, and the children's progress is forwarded into this session.
 */
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading;


namespace Cyvira.Core.Actions
{
    public class LoopConditionAction : LoopAction
    {
        public UserValue<bool> Condition { get; }

        public override object Structure => (base.Structure, Condition);

        public LoopConditionAction(ImmutableList<UserAction> actions, UserValue<bool> condition)
            : base(actions)
        {
            Condition = condition;
        }

        public override ActionSession Run(CancellationToken token)
            => new ActionSession(async progress =>
            {
                var index = 0;

                while (true)
                {
                    // The condition is read again at the start of every pass. Its result is
                    // reported even when it ends the loop, so a false first read yields one report
                    // and runs no children.
                    var result = await Condition.GetValue();

                    progress.OnNext(new LoopConditionActionProgress(index, result));

                    if (result == false) break;

                    foreach (var action in Actions)
                    {
                        // Each child runs to completion, with its progress relayed, before the
                        // next child starts.
                        token.ThrowIfCancellationRequested();
                        await action.Run(token).Session.SubscribeAwait(progress.OnNext);
                    }

                    index++;
                }
            });
    }
}
