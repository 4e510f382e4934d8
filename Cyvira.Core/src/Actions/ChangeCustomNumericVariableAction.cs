/*
 * Sets a numeric custom variable from an evaluated expression and reports the change. Run resolves
 * the variable reference and awaits Value. It stores the number, then emits a progress item with
 * the variable and that number.
 */
using Cyvira.Core.CustomValues;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Threading;

namespace Cyvira.Core.Actions
{
    /// <summary>
    /// Evaluates Value and stores it in the referenced numeric variable.
    /// </summary>
    public class ChangeCustomNumericVariableAction : UserAction
    {
        public CustomNumericVariableReference CustomNumericVariable { get; }

        public UserValue<double> Value { get; }

        /// <summary>
        /// The tuple pairs the reference with the value expression, so actions built from equal
        /// parts compare equal.
        /// </summary>
        public override object Structure => (CustomNumericVariable, Value);

        public ChangeCustomNumericVariableAction(CustomNumericVariableReference customNumericVariable, UserValue<double> value)
        {
            CustomNumericVariable = customNumericVariable;
            Value = value;
        }

        public override ImmutableList<UserAction> GetActionChildren() => ImmutableList<UserAction>.Empty;

        public override ImmutableList<UserValue> GetValueChildren() => ImmutableList.Create<UserValue>(Value);

        public override ActionSession Run(CancellationToken token)
            => new ActionSession(async progress =>
            {
                var variable = CustomNumericVariable.Require();
                var value = await Value.GetValue();
                // The variable is updated before progress is sent, so the reported number has
                // already been stored.
                variable.UpdateValue(value);
                progress.OnNext(new ChangeCustomNumericVariableActionProgress(variable, value));
            });
    }

    public class ChangeCustomNumericVariableActionProgress : ActionProgress
    {
        public CustomNumericVariable Variable { get; }

        public double Value { get; }

        /// <summary>
        /// The number goes through ToStringFull, the same formatter the numeric display and analog
        /// output actions use, so a value reads alike in each of these messages.
        /// </summary>
        public override string Message => $"Set Numeric Variable {Variable.Name} to {Value.ToStringFull()}";

        public override object Structure => (Variable, Value);

        public ChangeCustomNumericVariableActionProgress(CustomNumericVariable variable, double value)
        {
            Variable = variable;
            Value = value;
        }
    }
}
