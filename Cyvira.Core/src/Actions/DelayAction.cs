/*
 * Pauses a run for a fixed time. Progress is reported before the wait begins, and the run's token
 * is passed on to Task.Delay.
 */
using Cyvira.Core.Values;
using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvira.Core.Actions
{
    /// <summary>
    /// Waits for Length; a cancelled run stops the wait at once.
    /// </summary>
    public class DelayAction : UserAction
    {
        public TimeSpan Length { get; }

        public override object Structure => Length;

        public DelayAction(TimeSpan length)
        {
            Length = length;
        }

        public override ImmutableList<UserAction> GetActionChildren() => ImmutableList<UserAction>.Empty;

        public override ImmutableList<UserValue> GetValueChildren() => ImmutableList<UserValue>.Empty;

        public override ActionSession Run(CancellationToken token)
            => new ActionSession(async progress =>
            {
                progress.OnNext(new DelayActionProgress(Length));
                // A cancelled token ends the wait with a TaskCanceledException. Task.Delay takes
                // zero, a positive length, or minus one millisecond for an unbounded wait; other
                // negative lengths throw ArgumentOutOfRangeException.
                await Task.Delay(Length, token);
            });
    }

    public class DelayActionProgress : ActionProgress
    {
        public TimeSpan Length { get; }

        public override string Message => $"Delaying for {Length}";

        public override object Structure => Length;

        public DelayActionProgress(TimeSpan length)
        {
            Length = length;
        }
    }
}
