/*
 * Emits a fixed text as one progress item. The action has no children and no value to evaluate.
 */
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvira.Core.Actions
{
    /// <summary>
    /// Shows Message in the run's progress output.
    /// </summary>
    public class DisplayMessageAction : UserAction
    {
        public string Message { get; }

        public override object Structure => Message;

        public DisplayMessageAction(string message)
        {
            Message = message;
        }

        public override ImmutableList<UserAction> GetActionChildren() => ImmutableList<UserAction>.Empty;

        public override ImmutableList<UserValue> GetValueChildren() => ImmutableList<UserValue>.Empty;

        /// <summary>
        /// The delegate is not async: it reports synchronously and returns an already completed
        /// task, so nothing is awaited.
        /// </summary>
        public override ActionSession Run(CancellationToken token)
            => new ActionSession(progress =>
            {
                progress.OnNext(new DisplayMessageActionProgress(Message));
                return Task.CompletedTask;
            });
    }

    public class DisplayMessageActionProgress : ActionProgress
    {
        public string Text { get; }

        /// <summary>
        /// The progress message is the stored text unchanged, with no prefix.
        /// </summary>
        public override string Message => Text;

        public override object Structure => Text;

        public DisplayMessageActionProgress(string text)
        {
            Text = text;
        }
    }
}
