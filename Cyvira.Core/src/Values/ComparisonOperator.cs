/*
 * Lists comparison operators; they have no explicit values, so numbering follows declaration order
 * from zero.
 */
namespace Cyvira.Core.Values
{
    public enum ComparisonOperator
    {
        LessThan,
        LessThanOrEqualTo,
        EqualTo,
        NotEqualTo,
        GreaterThanOrEqualTo,
        GreaterThan,
    }
}
