/*
 * Lists binary math operators: arithmetic, modulo, exponent, log base, minimum and maximum, and
 * two midpoint rounding modes.
 */
namespace Cyvira.Core.Values
{
    public enum BinaryMathOperator
    {
        Add = 0,
        Subtract = 1,
        Multiply = 2,
        Divide = 3,
        Modulo = 4,
        Exponent = 5,
        LogBase = 6,
        Minimum = 7,
        Maximum = 8,
        RoundMidpointToEven = 9,
        RoundMidpointAwayFromZero = 10
    }
}
