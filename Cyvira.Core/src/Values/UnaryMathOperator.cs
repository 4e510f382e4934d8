/*
 * Lists unary math operators numbered 0 to 21: negation, absolute value, roots, rounding, sign and
 * logarithms, then trigonometric, inverse, hyperbolic and inverse hyperbolic functions, in that
 * order.
 */
namespace Cyvira.Core.Values
{
    public enum UnaryMathOperator
    {
        Negate = 0,
        Absolute = 1,
        SquareRoot = 2,
        CubeRoot = 3,
        Floor = 4,
        Ceiling = 5,
        Truncate = 6,
        Sign = 7,
        LogNatural = 8,
        Log10 = 9,
        Sine = 10,
        Cosine = 11,
        Tangent = 12,
        ArcSine = 13,
        ArcCosine = 14,
        ArcTangent = 15,
        SineHyperbolic = 16,
        CosineHyperbolic = 17,
        TangentHyperbolic = 18,
        ArcSineHyperbolic = 19,
        ArcCosineHyperbolic = 20,
        ArcTangentHyperbolic = 21
    }
}
