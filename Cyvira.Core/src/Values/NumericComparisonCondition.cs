/*
 * ComparisonCondition fixed to double, with no added behavior.
 */
namespace Cyvira.Core.Values;

public class NumericComparisonCondition : ComparisonCondition<double>
{
    public NumericComparisonCondition(UserValue<double> left, UserValue<double> right, ComparisonOperator comparisonOperator) : base(left, right, comparisonOperator)
    {
    }
}
