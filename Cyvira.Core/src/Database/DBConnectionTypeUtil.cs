/*
 * Maps a DBConnectionType to its concrete DBStringConnection class and lists the supported types
 * with display text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

using Cyvira.Core.Util;

namespace Cyvira.Core.Database
{
    public static class DBConnectionTypeUtil
    {
        /// <summary>
        /// Only MSSQL, MySQL and PostgreSQL are handled, and any other enum value throws. The
        /// connection string is passed to the chosen class unchanged.
        /// </summary>
        public static DBStringConnection Construct(this DBConnectionType type, String connection)
        {
            DBStringConnection result;
            switch (type)
            {
                case DBConnectionType.MSSQL:
                    result = new MSSQLConnection(connection);
                    break;

                case DBConnectionType.MySQL:
                    result = new MySQLConnection(connection);
                    break;

                case DBConnectionType.PostgreSQL:
                    result = new PostgreSQLConnection(connection);
                    break;

                default:
                    throw new Exception($"Unexpected database connection type ({type}).");
            }
            return result;
        }

        /// <summary>
        /// Each description starts with the enum name, for example "MySQL (Oracle MySQL Server)". A
        /// new list is built on every call, in the order MSSQL, MySQL, PostgreSQL.
        /// </summary>
        public static ImmutableList<(DBConnectionType, String)> GetDescriptions() => new List<(DBConnectionType, String)>()
            {
                (DBConnectionType.MSSQL, $"{DBConnectionType.MSSQL} (Microsoft SQL Server)"),
                (DBConnectionType.MySQL, $"{DBConnectionType.MySQL} (Oracle MySQL Server)"),
                (DBConnectionType.PostgreSQL, $"{DBConnectionType.PostgreSQL} (PostgreSQL Server)")
            }.ToImmutableList();
    }
}
