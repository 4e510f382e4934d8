/*
 * Polls a boolean condition on a timer and runs one of two action lists depending on the result.
 * Six settings live in Signals, and each exposes a change stream; Changes merges these with the
 * enabled stream. A Looper built with Poll calls it while the event is started. Poll compares each
 * reading with LastCondition, which Start resets, and runs the chosen actions one after another.
 * It relays each action's progress to Progress and ends with a success or error on Status.
 * Cancellation during a poll ends it without any status.
 */
using System;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Cyvira.Core.Actions;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace Cyvira.Core.UserEvents
{
    /// <summary>
    /// While enabled, reads Condition every Rate and runs TrueActions or FalseActions for the
    /// result: on every poll (Always) or only when the result differs from the previous poll
    /// (ConditionChangesOnly; the first poll after Start counts as a change).
    /// </summary>
    public class UserEvent : IChange
    {
        private readonly Signal<string> _Name;
        private readonly Signal<TriggerMode> _TriggerMode;
        private readonly Signal<TimeSpan> _Rate;
        private readonly Signal<UserValue<bool>> _Condition;
        private readonly Signal<ImmutableList<UserAction>> _TrueActions;
        private readonly Signal<ImmutableList<UserAction>> _FalseActions;
        /// <summary>
        /// Plain Subject, so only current subscribers see progress; nothing is replayed.
        /// </summary>
        private readonly Subject<ActionProgress> _Progress = new();
        /// <summary>
        /// Buffer of one, so a late subscriber still receives the latest poll outcome.
        /// </summary>
        private readonly ReplaySubject<UserEventStatus> _Status = new(1);
        private readonly Looper Looper;
        /// <summary>
        /// None until the first poll after Start, which makes that poll count as a change.
        /// </summary>
        private Option<bool> LastCondition;

        /// <summary>
        /// A new Changes is built on every read, so each access combines the streams afresh.
        /// </summary>
        public Changes Changes => new Changes()
            .With(NameChanges)
            .With(TriggerModeChanges)
            .With(RateChanges)
            .With(ConditionChanges)
            .With(TrueActionsChanges)
            .With(FalseActionsChanges)
            .With(EnabledChanges);

        public bool Enabled => Looper.Running;
        public IObservable<bool> EnabledChanges => Looper.RunningChanges;

        public string Name { get => _Name.Value; set => _Name.Value = value; }
        public IObservable<string> NameChanges => _Name.Values;

        public TriggerMode TriggerMode { get => _TriggerMode.Value; set => _TriggerMode.Value = value; }
        public IObservable<TriggerMode> TriggerModeChanges => _TriggerMode.Values;

        /// <summary>
        /// The Looper was built with the constructor's rate and is updated only here, so both must
        /// be set together.
        /// </summary>
        public TimeSpan Rate { get => _Rate.Value; set { _Rate.Value = value; Looper.Rate = value; } }
        public IObservable<TimeSpan> RateChanges => _Rate.Values;

        public UserValue<bool> Condition { get => _Condition.Value; set => _Condition.Value = value; }
        public IObservable<UserValue<bool>> ConditionChanges => _Condition.Values;

        public ImmutableList<UserAction> TrueActions { get => _TrueActions.Value; set => _TrueActions.Value = value; }
        public IObservable<ImmutableList<UserAction>> TrueActionsChanges => _TrueActions.Values;

        public ImmutableList<UserAction> FalseActions { get => _FalseActions.Value; set => _FalseActions.Value = value; }
        public IObservable<ImmutableList<UserAction>> FalseActionsChanges => _FalseActions.Values;

        public IObservable<ActionProgress> Progress => _Progress.AsObservable();
        public IObservable<UserEventStatus> Status => _Status.AsObservable();

        public UserEvent(string name, TriggerMode triggerMode, TimeSpan rate, UserValue<bool> condition, ImmutableList<UserAction> trueActions, ImmutableList<UserAction> falseActions)
        {
            _Name = name.Signal();
            _TriggerMode = triggerMode.Signal();
            _Rate = rate.Signal();
            _Condition = condition.Signal();
            _TrueActions = trueActions.Signal();
            _FalseActions = falseActions.Signal();
            // Poll is the Looper's body and receives the token that Stop cancels.
            Looper = new Looper(Poll, rate);
        }

        public void Start()
        {
            // Returning early keeps a second Start from resetting LastCondition in the middle of a
            // run.
            if (Looper.Running) return;
            LastCondition = Option<bool>.None;
            Looper.Start();
        }

        public async Task Stop()
        {
            await Looper.Stop();
        }

        private async Task Poll(CancellationToken token)
        {
            try
            {
                var value = await Condition.GetValue();
                // For example, last Some(true) and value true gives changed false: in
                // ConditionChangesOnly mode no action runs, but success is still reported.
                var changed = !LastCondition.HasValue(out var last) || last != value;
                LastCondition = value;

                if (TriggerMode == TriggerMode.Always || changed)
                {
                    // The list is read once per poll, so replacing TrueActions or FalseActions
                    // affects only later polls.
                    foreach (var action in value ? TrueActions : FalseActions)
                    {
                        // Checked before each action, so a stop between actions skips the
                        // remaining ones.
                        token.ThrowIfCancellationRequested();
                        // Each action's session is awaited to completion before the next starts,
                        // and its progress items are relayed to subscribers.
                        await action.Run(token).Session.SubscribeAwait(_Progress.OnNext);
                    }
                }

                _Status.OnNext(new UserEventSuccess(this));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // An OperationCanceledException that occurs while the token is not cancelled also
                // lands here and is reported as an error.
                _Status.OnNext(new UserEventError(this, ex));
            }
        }
    }
}
