/*
 * Abstract contract for a database backend. It covers raw queries that return rows of strings,
 * plus insert, select, table creation, drop, rename, and an existence check against expected
 * columns. Subclasses supply all of the behaviour.
 */
using System.Collections.Immutable;

using Cyvira.Core.Util;

namespace Cyvira.Core.Database
{
    public abstract class DBConnection : Structural
    {
        public abstract ImmutableList<ImmutableList<string>> Query(string query);

        public abstract void Insert(string table, ImmutableList<DBData> data);
        public abstract ImmutableList<ImmutableList<DBData>> Select(string table, ImmutableList<DBColumn> columns);
        public abstract void CreateTable(string table, ImmutableList<DBColumn> columns);
        public abstract void DropTable(string table);
        public abstract void RenameTable(string oldTable, string newTable);
        public abstract DBTableStatus TableExists(string table, ImmutableList<DBColumn> columns);
    }
}
