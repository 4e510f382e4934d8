/*
 * Lists database table states: exists, exists with wrong columns, or does not exist.
 */
namespace Cyvira.Core.Database
{
    public enum DBTableStatus
    {
        Exists = 0,
        ExistsWrongColumns = 1,
        DoesNotExist = 2,
    }
}
