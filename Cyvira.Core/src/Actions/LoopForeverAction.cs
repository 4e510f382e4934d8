/*
 * Runs its child actions repeatedly with no end condition. The loop has no break, so it exits only
 * when an exception is thrown, such as one from the cancellation check.
 */
using Cyvira.Core.Util;
using System;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Threading;


namespace Cyvira.Core.Actions
{
    public class LoopForeverAction : LoopAction
    {
        public LoopForeverAction(ImmutableList<UserAction> actions)
            : base(actions) { }

        public override ActionSession Run(CancellationToken token)
            => new ActionSession(async progress =>
            {
                for (var i = 0; ; i++)
                {
                    // Checking at the top of each pass lets cancellation stop the loop even when
                    // the action list is empty.
                    token.ThrowIfCancellationRequested();
                    progress.OnNext(new LoopForeverActionProgress(i));

                    foreach (var action in Actions)
                    {
                        // Cancellation is also checked before each child, not only once per pass.
                        token.ThrowIfCancellationRequested();
                        await action.Run(token).Session.SubscribeAwait(progress.OnNext);
                    }
                }
            });
    }
}
