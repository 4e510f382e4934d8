/*
 * Runs its child actions a fixed number of times, in order. Each pass is reported before it
 * starts, and the children's progress is relayed.
 */
using Cyvira.Core.Util;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading;


namespace Cyvira.Core.Actions
{
    public class LoopCountAction : LoopAction
    {
        public int Count { get; }

        public override object Structure => (base.Structure, Count);

        public LoopCountAction(ImmutableList<UserAction> actions, int count)
            : base(actions)
        {
            Count = count;
        }

        public override ActionSession Run(CancellationToken token)
            => new ActionSession(async progress =>
            {
                var count = 0;
                // A Count of zero or less skips the loop, so no progress is emitted at all. A
                // Count of 3 reports passes 0, 1 and 2.
                while (count < Count)
                {
                    progress.OnNext(new LoopCountActionProgress(count, Count));
                    foreach (var action in Actions)
                    {
                        // Cancellation is checked before each child, not only once per pass.
                        token.ThrowIfCancellationRequested();
                        await action.Run(token).Session.SubscribeAwait(progress.OnNext);
                    }
                    count++;
                }
            });
    }
}
