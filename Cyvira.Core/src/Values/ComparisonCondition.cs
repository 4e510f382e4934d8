/*
 * Compares two child values of the same comparable type. The non-generic base exposes both sides
 * as plain UserValue, so children can be listed without knowing the type. The generic class
 * evaluates left then right and maps the CompareTo result onto the chosen operator.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace Cyvira.Core.Values;

public abstract class ComparisonCondition : UserValue<bool>
{
    /// <summary>
    /// Untyped view of the left operand, which lets GetChildren work for every T.
    /// </summary>
    public abstract UserValue LeftValueObj { get; }

    public abstract UserValue RightValueObj { get; }

    public override ImmutableList<UserValue> GetChildren() =>
        new UserValue[] { LeftValueObj, RightValueObj }.ToImmutableList();
}

/// <summary>
/// T must implement IComparable&lt;T&gt;, and every operator goes through CompareTo.
/// </summary>
public class ComparisonCondition<T> : ComparisonCondition where T : IComparable<T>
{
    public UserValue<T> Left { get; }
    public UserValue<T> Right { get; }
    public override UserValue LeftValueObj => Left;
    public override UserValue RightValueObj => Right;
    public ComparisonOperator ComparisonOperator { get; }

    public override object Structure => (Left, Right, ComparisonOperator);

    public ComparisonCondition(UserValue<T> left, UserValue<T> right, ComparisonOperator comparisonOperator)
    {
        Left = left;
        Right = right;
        ComparisonOperator = comparisonOperator;
    }

    protected override async Task<bool> GetValueCore()
    {
        var left = await Left.GetValue();
        var right = await Right.GetValue();

        // Because CompareTo is used rather than the == and < operators, double NaN counts as equal
        // to NaN and less than every number. For example, left NaN and right 1 makes LessThan true
        // and EqualTo false.
        return ComparisonOperator switch
        {
            ComparisonOperator.LessThan => left.CompareTo(right) < 0,
            ComparisonOperator.LessThanOrEqualTo => left.CompareTo(right) <= 0,
            ComparisonOperator.EqualTo => left.CompareTo(right) == 0,
            ComparisonOperator.NotEqualTo => left.CompareTo(right) != 0,
            ComparisonOperator.GreaterThan => left.CompareTo(right) > 0,
            ComparisonOperator.GreaterThanOrEqualTo => left.CompareTo(right) >= 0,
            _ => throw new Exception($"Unexpected Comparison Type ({ComparisonOperator}).")
        };
    }
}
