/*
 * Lists database connection types: SQL Server, MySQL and PostgreSQL, numbered from zero.
 */
namespace Cyvira.Core.Database
{
    public enum DBConnectionType
    {
        MSSQL = 0,
        MySQL = 1,
        PostgreSQL = 2,
    }
}
