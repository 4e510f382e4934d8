/*
 * Sets a boolean custom variable from an evaluated expression and reports the change. Run resolves
 * the variable reference and awaits Value. It stores the result, and only then emits a progress
 * item carrying the resolved variable and the stored value.
 */
using Cyvira.Core.CustomValues;
using Cyvira.Core.References;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Threading;

namespace Cyvira.Core.Actions
{
    /// <summary>
    /// Evaluates Value and stores it in the referenced condition variable.
    /// </summary>
    public class ChangeCustomConditionVariableAction : UserAction
    {
        public CustomConditionVariableReference CustomConditionVariable { get; }

        public UserValue<bool> Value { get; }

        /// <summary>
        /// The tuple pairs the reference with the value expression, so two actions built from equal
        /// parts give equal structures.
        /// </summary>
        public override object Structure => (CustomConditionVariable, Value);

        public ChangeCustomConditionVariableAction(CustomConditionVariableReference customConditionVariable, UserValue<bool> value)
        {
            CustomConditionVariable = customConditionVariable;
            Value = value;
        }

        /// <summary>
        /// A leaf action: it has no child actions, and its only value child is Value.
        /// </summary>
        public override ImmutableList<UserAction> GetActionChildren() => ImmutableList<UserAction>.Empty;

        public override ImmutableList<UserValue> GetValueChildren() => ImmutableList.Create<UserValue>(Value);

        public override ActionSession Run(CancellationToken token)
            => new ActionSession(async progress =>
            {
                var variable = CustomConditionVariable.Require();
                var value = await Value.GetValue();
                // The variable is updated before progress is sent, so a progress item only reports
                // a value that has already been stored.
                variable.UpdateValue(value);
                progress.OnNext(new ChangeCustomConditionVariableActionProgress(variable, value));
            });
    }

    public class ChangeCustomConditionVariableActionProgress : ActionProgress
    {
        public CustomConditionVariable Variable { get; }

        public bool Value { get; }

        /// <summary>
        /// The bool prints as True or False, e.g. "Set Condition Variable Pump to True".
        /// </summary>
        public override string Message => $"Set Condition Variable {Variable.Name} to {Value}";

        public override object Structure => (Variable, Value);

        public ChangeCustomConditionVariableActionProgress(CustomConditionVariable variable, bool value)
        {
            Variable = variable;
            Value = value;
        }
    }
}
