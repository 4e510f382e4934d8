/*
 * Lists the boolean operators Or, And and Xor, numbered from zero.
 */
namespace Cyvira.Core.Values
{
    public enum BooleanOperator
    {
        Or = 0,
        And = 1,
        Xor = 2,
    }
}
