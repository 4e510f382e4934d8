/*
 * Branches a run on a boolean expression. Run evaluates Condition once and reports the result. It
 * then runs the actions of the chosen list in order, forwarding each child's progress items to its
 * own observer.
 */
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading;

namespace Cyvira.Core.Actions
{
    /// <summary>
    /// Evaluates Condition once and runs TrueActions or FalseActions.
    /// </summary>
    public class ConditionalAction : UserAction
    {
        public UserValue<bool> Condition { get; }

        public ImmutableList<UserAction> TrueActions { get; }

        public ImmutableList<UserAction> FalseActions { get; }

        public override object Structure => (Condition, TrueActions.Structural(), FalseActions.Structural());

        public ConditionalAction(UserValue<bool> condition, ImmutableList<UserAction> trueActions, ImmutableList<UserAction> falseActions)
        {
            Condition = condition;
            TrueActions = trueActions;
            FalseActions = falseActions;
        }

        /// <summary>
        /// Both branches count as children, true branch first. AddRange returns a new list and
        /// leaves TrueActions unchanged.
        /// </summary>
        public override ImmutableList<UserAction> GetActionChildren() => TrueActions.AddRange(FalseActions);

        public override ImmutableList<UserValue> GetValueChildren() => ImmutableList.Create<UserValue>(Condition);

        public override ActionSession Run(CancellationToken token)
            => new ActionSession(async progress =>
            {
                var result = await Condition.GetValue();
                progress.OnNext(new ConditionalActionProgress(result));
                // Condition is not evaluated again while the branch runs. For example, a false
                // result with FalseActions [A, B] runs A to its end, then B; awaiting each child's
                // session keeps children from overlapping.
                foreach (var action in result ? TrueActions : FalseActions)
                {
                    // Cancellation is checked before each child, so a cancelled run throws here
                    // and skips the remaining children.
                    token.ThrowIfCancellationRequested();
                    await action.Run(token).Session.SubscribeAwait(progress.OnNext);
                }
            });
    }

    public class ConditionalActionProgress : ActionProgress
    {
        public bool Result { get; }

        public override string Message => $"Condition evaluated to {Result}.";

        public override object Structure => Result;

        public ConditionalActionProgress(bool result)
        {
            Result = result;
        }
    }
}
