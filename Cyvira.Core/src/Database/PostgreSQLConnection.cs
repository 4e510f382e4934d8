/*
 * Implements the string-based connection for PostgreSQL. Each operation is built as SQL text and
 * run through Query, which opens a connection per call and returns the rows as strings. Table and
 * column names are lowercased throughout, because PostgreSQL folds unquoted identifiers to
 * lowercase and stores them that way in INFORMATION_SCHEMA. Wrap renders values as literals,
 * WrapColumn renders timestamps as text, and Unwrap parses the text back by type. GetDBType
 * supplies the types that CreateTable writes and TableExists checks.
 */
using System;
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Linq;

using Cyvira.Core.Util;

using Npgsql;

using static Cyvira.Core.Database.DBConnectionUtil;

namespace Cyvira.Core.Database
{
	public class PostgreSQLConnection : DBStringConnection
	{
		public PostgreSQLConnection(string connectionString) : base(connectionString) { }

		public override ImmutableList<ImmutableList<string>> Query(string query)
		{
			// Appends the terminating semicolon when the statement lacks one.
			if (!query.EndsWith(";"))
				query = query + ";";

			// Connection and command live only for this call and are disposed once ReadRows
			// returns.
			using (var connection = new NpgsqlConnection(ConnectionString))
			using (var command = new NpgsqlCommand { Connection = connection, CommandType = CommandType.Text, CommandText = query })
				return ReadRows(connection, command);
		}

		/// <summary>
		/// Lowercasing matches the names PostgreSQL stores for unquoted identifiers; the column
		/// list and value list follow the same order of data.
		/// </summary>
		public override void Insert(string table, ImmutableList<DBData> data) =>
			Query($"INSERT INTO {table.ToLower()} ({string.Join(",", data.Select(x => x.Column.Name.ToLower()))}) VALUES ({string.Join(",", data.Select(Wrap))})");

		/// <summary>
		/// Rows are zipped positionally with the requested columns and parsed by Unwrap.
		/// </summary>
		public override ImmutableList<ImmutableList<DBData>> Select(string table, ImmutableList<DBColumn> columns) =>
			Query($"SELECT {string.Join(",", columns.Select(WrapColumn))} FROM {table.ToLower()}").Select(row => columns.Zip(row, Unwrap).ToImmutableList()).ToImmutableList();

		public override void CreateTable(string table, ImmutableList<DBColumn> columns) =>
			Query($"CREATE TABLE {table.ToLower()} ({string.Join(",", columns.Select(col => $"{col.Name.ToLower()} {GetDBType(col)}"))})");

		public override void DropTable(string table) =>
			Query($"DROP TABLE {table.ToLower()}");

		public override void RenameTable(string oldTable, string newTable) =>
			Query($"ALTER TABLE {oldTable.ToLower()} RENAME TO {newTable.ToLower()}");

		public override DBTableStatus TableExists(string table, ImmutableList<DBColumn> columns)
		{
			// The table name is lowercased because TABLE_NAME holds the folded name, so a
			// mixed-case name would find no rows.
			var rows = Query($"SELECT COLUMN_NAME,DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='{table.ToLower()}'");

			// An empty result, or a row with fewer than two fields, reports the table as absent.
			if (rows.Count < 1 || rows.Any(row => row.Count < 2))
				return DBTableStatus.DoesNotExist;

			if (rows.Count == columns.Count && rows.All(row =>
			{
				var colName = row[0];
				var colType = row[1];

				// PostgreSQL reports the timestamp type by its long name, so it is shortened to
				// match "timestamp" from GetDBType.
				if (colType == "timestamp without time zone")
					colType = "timestamp";

				// Names and types are compared ignoring case, and each live column must match
				// exactly one expected column.
				return columns.Count(col => col.Name.ToLower() == colName.ToLower() && GetDBType(col).ToLower() == colType.ToLower()) == 1;
			}))
				return DBTableStatus.Exists;
			else
				return DBTableStatus.ExistsWrongColumns;
		}

		/// <summary>
		/// Absent values become NULL. Strings double single quotes, and doubles use the invariant
		/// culture.
		/// </summary>
		private static string Wrap(DBData data)
		{
			switch (data)
			{
				case DBBool dbBool:
					return dbBool.Value.Match(() => "NULL", x => $"'{x}'");
				case DBString dbString:
					return dbString.Value.Match(() => "NULL", x => $"'{x?.Replace("'", "''")}'");

				case DBDateTime dbDateTime:
					// TO_TIMESTAMP returns a timestamp with time zone, so ::timestamp casts it to
					// the column's type. "T" is a quoted literal, and MS is milliseconds.
					return dbDateTime.Value.Match(() => "NULL", x => "TO_TIMESTAMP('" + x.ToString(TimeUtil.ISODateTimeFormat) + "', 'YYYY-MM-DD\"T\"HH24:MI:SS.MS')::timestamp");

				case DBDouble dbDouble:
					return dbDouble.Value.Match(() => "NULL", x => x.ToString(CultureInfo.InvariantCulture));

				default:
					return data.ToString();
			}
		}

		/// <summary>
		/// TO_CHAR uses the same pattern as the insert, so the text read back can be parsed with
		/// TimeUtil.ISODateTimeFormat.
		/// </summary>
		private static string WrapColumn(DBColumn column) => column.DBType switch
		{
			DBType.DateTime => $"TO_CHAR({column.Name.ToLower()}, 'YYYY-MM-DD\"T\"HH24:MI:SS.MS')",
			_ => column.Name.ToLower(),
		};

		/// <summary>
		/// The DBData keeps column.Name as the caller gave it, not the lowercased name used in SQL.
		/// </summary>
		private static DBData Unwrap(DBColumn column, string value) => column.DBType switch
		{
			DBType.Bool => new DBBool(column.Name, value.ParseBool()),
			DBType.Int => new DBInt(column.Name, value.ParseInt()),
			DBType.Double => new DBDouble(column.Name, value.ParseDouble()),
			DBType.DateTime => new DBDateTime(column.Name, value.ParseDateTimeInvariant(TimeUtil.ISODateTimeFormat)),
			_ => new DBString(column.Name, value),
		};

		/// <summary>
		/// Bool has no case, so bool columns are text and hold the text Wrap writes for the bool.
		/// </summary>
		private static string GetDBType(DBColumn column) => column.DBType switch
		{
			DBType.Int => "integer",
			DBType.Double => "double precision",
			DBType.DateTime => "timestamp",

			_ => "text",
		};
	}
}
