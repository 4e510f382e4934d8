/*
 * Applies one chosen single-argument operator to a numeric child value using System.Math. Input
 * outside an operator's domain gives NaN or Infinity rather than an exception, with one exception:
 * Sign.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace Cyvira.Core.Values;

public class UnaryMathValue : UserValue<double>
{
    public UserValue<double> InnerValue { get; }
    public UnaryMathOperator MathOperator { get; }

    public override object Structure => (InnerValue, MathOperator);

    public UnaryMathValue(UserValue<double> innerValue, UnaryMathOperator mathOperator)
    {
        InnerValue = innerValue;
        MathOperator = mathOperator;
    }

    public override ImmutableList<UserValue> GetChildren() =>
        new UserValue[] { InnerValue }.ToImmutableList();

    protected override async Task<double> GetValueCore()
    {
        var inner = await InnerValue.GetValue();
        // Trig functions work in radians. Out-of-domain input gives NaN, as with Sqrt(-1), Asin(2)
        // and Acosh(0.5), while Log(0) gives -Infinity. Floor, Ceiling and Truncate differ on
        // negative numbers: -2.5 gives -3, -2 and -2. Sign returns -1, 0 or 1 as a double, and
        // throws ArithmeticException on NaN.
        return MathOperator switch
        {
            UnaryMathOperator.Negate => -inner,
            UnaryMathOperator.Absolute => Math.Abs(inner),
            UnaryMathOperator.SquareRoot => Math.Sqrt(inner),
            UnaryMathOperator.CubeRoot => Math.Cbrt(inner),
            UnaryMathOperator.Floor => Math.Floor(inner),
            UnaryMathOperator.Ceiling => Math.Ceiling(inner),
            UnaryMathOperator.Truncate => Math.Truncate(inner),
            UnaryMathOperator.Sign => Math.Sign(inner),
            UnaryMathOperator.LogNatural => Math.Log(inner),
            UnaryMathOperator.Log10 => Math.Log10(inner),
            UnaryMathOperator.Sine => Math.Sin(inner),
            UnaryMathOperator.Cosine => Math.Cos(inner),
            UnaryMathOperator.Tangent => Math.Tan(inner),
            UnaryMathOperator.ArcSine => Math.Asin(inner),
            UnaryMathOperator.ArcCosine => Math.Acos(inner),
            UnaryMathOperator.ArcTangent => Math.Atan(inner),
            UnaryMathOperator.SineHyperbolic => Math.Sinh(inner),
            UnaryMathOperator.CosineHyperbolic => Math.Cosh(inner),
            UnaryMathOperator.TangentHyperbolic => Math.Tanh(inner),
            UnaryMathOperator.ArcSineHyperbolic => Math.Asinh(inner),
            UnaryMathOperator.ArcCosineHyperbolic => Math.Acosh(inner),
            UnaryMathOperator.ArcTangentHyperbolic => Math.Atanh(inner),
            _ => throw new Exception($"Unexpected Unary Math Operator ({MathOperator}).")
        };
    }
}
