/*
 * Implements the string-based connection for SQL Server. It builds SQL text for each operation and
 * runs it through Query, which opens a new connection per call and returns every row as a list of
 * strings. On the way in, Wrap turns each value into a SQL literal. On the way out, WrapColumn
 * renders columns as text and Unwrap parses each string back into a typed DBData by its DBType.
 * GetDBType fixes the SQL types written by CreateTable, and TableExists compares the live schema
 * against those same types.
 */
using System;
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Linq;

using Cyvira.Core.Util;

using System.Data.SqlClient;

using static Cyvira.Core.Database.DBConnectionUtil;

namespace Cyvira.Core.Database
{
	public class MSSQLConnection : DBStringConnection
	{
		public MSSQLConnection(string connectionString) : base(connectionString) { }

		public override ImmutableList<ImmutableList<string>> Query(string query)
		{
			// Appends a terminating semicolon when absent, so "DROP TABLE t" runs as "DROP TABLE
			// t;".
			if (!query.EndsWith(";"))
				query = query + ";";

			// The connection and command exist only for this call and are disposed once ReadRows
			// returns.
			using (var connection = new SqlConnection(ConnectionString))
			using (var command = new SqlCommand { Connection = connection, CommandType = CommandType.Text, CommandText = query })
				return ReadRows(connection, command);
		}

		/// <summary>
		/// Names and literals are both emitted in the order of data, so the i-th column name lines
		/// up with the i-th value.
		/// </summary>
		public override void Insert(string table, ImmutableList<DBData> data) =>
			Query($"INSERT INTO {table} ({string.Join(",", data.Select(x => x.Column.Name))}) VALUES ({string.Join(",", data.Select(Wrap))})");

		/// <summary>
		/// Zip pairs each result field with the column at the same position, and Unwrap types the
		/// field by that column.
		/// </summary>
		public override ImmutableList<ImmutableList<DBData>> Select(string table, ImmutableList<DBColumn> columns) =>
			Query($"SELECT {string.Join(",", columns.Select(WrapColumn))} FROM {table}").Select(row => columns.Zip(row, Unwrap).ToImmutableList()).ToImmutableList();

		public override void CreateTable(string table, ImmutableList<DBColumn> columns) =>
			Query($"CREATE TABLE {table} ({string.Join(",", columns.Select(col => $"{col.Name} {GetDBType(col)}"))})");

		public override void DropTable(string table) =>
			Query($"DROP TABLE {table}");

		public override void RenameTable(string oldTable, string newTable) =>
			Query($"EXEC sp_rename '{oldTable}', '{newTable}'");

		public override DBTableStatus TableExists(string table, ImmutableList<DBColumn> columns)
		{
			var rows = Query($"SELECT COLUMN_NAME,DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='{table}'");

			// No schema rows means no such table; a row with fewer than two fields is treated the
			// same way.
			if (rows.Count < 1 || rows.Any(row => row.Count < 2))
				return DBTableStatus.DoesNotExist;

			if (rows.Count == columns.Count && rows.All(row =>
			{
				var colName = row[0];
				var colType = row[1];

				// SQL Server reports a varchar(max) column's DATA_TYPE as plain varchar, so the
				// suffix is added back to compare against GetDBType.
				if (colType == "varchar")
					colType += "(max)";

				// Each live column must match exactly one expected column by name and, ignoring
				// case, by type; together with the equal counts, any mismatch yields
				// ExistsWrongColumns.
				return columns.Count(col => col.Name == colName && GetDBType(col).ToUpper() == colType.ToUpper()) == 1;
			}))
				return DBTableStatus.Exists;
			else
				return DBTableStatus.ExistsWrongColumns;
		}

		/// <summary>
		/// An absent value becomes NULL. Strings double each single quote, so it's becomes 'it''s'.
		/// Dates go through CONVERT style 126, and doubles use the invariant culture so 1.5 is
		/// never written as 1,5.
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
					return dbDateTime.Value.Match(() => "NULL", x => "CONVERT(datetime, '" + x.ToString(TimeUtil.ISODateTimeFormat) + "', 126)");

				case DBDouble dbDouble:
					return dbDouble.Value.Match(() => "NULL", x => x.ToString(CultureInfo.InvariantCulture));

				default:
					return data.ToString();
			}
		}

		/// <summary>
		/// Datetime columns are read back as ISO 8601 text through CONVERT style 126, so Unwrap can
		/// parse them with TimeUtil.ISODateTimeFormat.
		/// </summary>
		private static string WrapColumn(DBColumn column) => column.DBType switch
		{
			DBType.DateTime => $"CONVERT(varchar(max), {column.Name}, 126)",
			_ => column.Name,
		};

		private static DBData Unwrap(DBColumn column, string value) => column.DBType switch
		{
			DBType.Bool => new DBBool(column.Name, value.ParseBool()),
			DBType.Int => new DBInt(column.Name, value.ParseInt()),
			DBType.Double => new DBDouble(column.Name, value.ParseDouble()),
			DBType.DateTime => new DBDateTime(column.Name, value.ParseDateTimeInvariant(TimeUtil.ISODateTimeFormat)),
			_ => new DBString(column.Name, value),
		};

		/// <summary>
		/// Bool has no case here, so bool columns are varchar(max) and hold the text Wrap writes
		/// for the bool.
		/// </summary>
		private static string GetDBType(DBColumn column) => column.DBType switch
		{
			DBType.Int => "int",
			DBType.Double => "float",
			DBType.DateTime => "datetime",

			_ => "varchar(max)",
		};
	}
}
