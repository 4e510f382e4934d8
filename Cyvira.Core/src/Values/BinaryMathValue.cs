/*
 * Combines two numeric child values with one chosen operator. GetChildren exposes both operands
 * for tree walks. GetValueCore evaluates them and applies the operator with ordinary double
 * arithmetic.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace Cyvira.Core.Values;

public class BinaryMathValue : UserValue<double>
{
    public UserValue<double> Left { get; }
    public UserValue<double> Right { get; }
    public BinaryMathOperator MathOperator { get; }

    /// <summary>
    /// The operands and the operator together form the node's structure, so two nodes with the same
    /// children and operator have equal structures.
    /// </summary>
    public override object Structure => (Left, Right, MathOperator);

    public BinaryMathValue(UserValue<double> left, UserValue<double> right, BinaryMathOperator mathOperator)
    {
        Left = left;
        Right = right;
        MathOperator = mathOperator;
    }

    public override ImmutableList<UserValue> GetChildren() =>
        new UserValue[] { Left, Right }.ToImmutableList();

    protected override async Task<double> GetValueCore()
    {
        // Left is awaited to completion before Right starts, so any device reads on the two sides
        // happen one after the other.
        var left = await Left.GetValue();
        var right = await Right.GetValue();

        // Results follow IEEE doubles: Divide by zero gives Infinity or NaN rather than throwing.
        // LogBase takes the log of left in base right, so 8 and 2 give 3. The rounding cases
        // truncate right to a digit count, so 2.7 becomes 2; Math.Round throws if that count is
        // outside 0 to 15.
        return MathOperator switch
        {
            BinaryMathOperator.Add => left + right,
            BinaryMathOperator.Subtract => left - right,
            BinaryMathOperator.Multiply => left * right,
            BinaryMathOperator.Divide => left / right,
            BinaryMathOperator.Modulo => left % right,
            BinaryMathOperator.Exponent => Math.Pow(left, right),
            BinaryMathOperator.LogBase => Math.Log(left, right),
            BinaryMathOperator.Minimum => Math.Min(left, right),
            BinaryMathOperator.Maximum => Math.Max(left, right),
            BinaryMathOperator.RoundMidpointToEven => Math.Round(left, (int)right, MidpointRounding.ToEven),
            BinaryMathOperator.RoundMidpointAwayFromZero => Math.Round(left, (int)right, MidpointRounding.AwayFromZero),
            _ => throw new Exception($"Unexpected binary math operator ({MathOperator}).")
        };
    }
}
