/*
 * Lists database value types: bool, int, double, date-time and string, numbered from zero.
 */
namespace Cyvira.Core.Database
{
    public enum DBType
    {
        Bool = 0,
        Int = 1,
        Double = 2,
        DateTime = 3,
        String = 4,
    }
}
