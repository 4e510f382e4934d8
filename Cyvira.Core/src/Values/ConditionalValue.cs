/*
 * Picks one of two numeric child values based on a boolean child value, like an inline if.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace Cyvira.Core.Values;

public class ConditionalValue : UserValue<double>
{
    public UserValue<bool> Condition { get; }
    public UserValue<double> TrueValue { get; }
    public UserValue<double> FalseValue { get; }

    public override object Structure => (Condition, TrueValue, FalseValue);

    public ConditionalValue(UserValue<bool> condition, UserValue<double> trueValue, UserValue<double> falseValue)
    {
        Condition = condition;
        TrueValue = trueValue;
        FalseValue = falseValue;
    }

    public override ImmutableList<UserValue> GetChildren() =>
        new UserValue[] { Condition, TrueValue, FalseValue }.ToImmutableList();

    protected override async Task<double> GetValueCore()
    {
        // The condition is evaluated first, and only the chosen branch is then evaluated. The
        // other branch is never read, so its device reads do not happen.
        return await Condition.GetValue() ? await TrueValue.GetValue() : await FalseValue.GetValue();
    }
}
