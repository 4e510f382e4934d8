/*
 * Shows a labelled number in the progress stream and changes nothing else.
 */
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Threading;

namespace Cyvira.Core.Actions
{
    /// <summary>
    /// Evaluates Value and shows it after Description in the run's progress output.
    /// </summary>
    public class DisplayNumericValueAction : UserAction
    {
        public string Description { get; }

        public UserValue<double> Value { get; }

        public override object Structure => (Description, Value);

        public DisplayNumericValueAction(string description, UserValue<double> value)
        {
            Description = description;
            Value = value;
        }

        public override ImmutableList<UserAction> GetActionChildren() => ImmutableList<UserAction>.Empty;

        public override ImmutableList<UserValue> GetValueChildren() => ImmutableList.Create<UserValue>(Value);

        /// <summary>
        /// Value is awaited inside the argument list, so the progress item is created only after
        /// evaluation. If evaluation throws, no item is reported.
        /// </summary>
        public override ActionSession Run(CancellationToken token)
            => new ActionSession(async progress =>
                progress.OnNext(new DisplayNumericValueActionProgress(Description, await Value.GetValue())));
    }

    public class DisplayNumericValueActionProgress : ActionProgress
    {
        public string Description { get; }

        public double Value { get; }

        /// <summary>
        /// The number goes through ToStringFull, so it reads as in the numeric variable and analog
        /// output messages. Description comes first, followed by a colon and a space.
        /// </summary>
        public override string Message => $"{Description}: {Value.ToStringFull()}";

        public override object Structure => (Description, Value);

        public DisplayNumericValueActionProgress(string description, double value)
        {
            Description = description;
            Value = value;
        }
    }
}
