/*
 * Shows a labelled boolean result in the progress stream and changes nothing else.
 */
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Threading;

namespace Cyvira.Core.Actions
{
    /// <summary>
    /// Evaluates Value and shows it after Description in the run's progress output.
    /// </summary>
    public class DisplayConditionValueAction : UserAction
    {
        public string Description { get; }

        public UserValue<bool> Value { get; }

        /// <summary>
        /// Label and expression together form the structure, so equal labels with equal expressions
        /// compare equal.
        /// </summary>
        public override object Structure => (Description, Value);

        public DisplayConditionValueAction(string description, UserValue<bool> value)
        {
            Description = description;
            Value = value;
        }

        public override ImmutableList<UserAction> GetActionChildren() => ImmutableList<UserAction>.Empty;

        public override ImmutableList<UserValue> GetValueChildren() => ImmutableList.Create<UserValue>(Value);

        /// <summary>
        /// Value is awaited inside the argument list, so the progress item is created only after
        /// evaluation finishes. If evaluation throws, nothing is reported.
        /// </summary>
        public override ActionSession Run(CancellationToken token)
            => new ActionSession(async progress =>
                progress.OnNext(new DisplayConditionValueActionProgress(Description, await Value.GetValue())));
    }

    public class DisplayConditionValueActionProgress : ActionProgress
    {
        public string Description { get; }

        public bool Value { get; }

        /// <summary>
        /// For example, Description "Valve open" and a true value give "Valve open: True".
        /// </summary>
        public override string Message => $"{Description}: {Value}";

        public override object Structure => (Description, Value);

        public DisplayConditionValueActionProgress(string description, bool value)
        {
            Description = description;
            Value = value;
        }
    }
}
