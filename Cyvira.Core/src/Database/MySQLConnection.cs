/*
 * Implements the string-based connection for MySQL. Each operation is composed as SQL text and
 * executed by Query, which opens a connection per call and returns the rows as strings. Wrap
 * converts values to literals for inserts, and WrapColumn formats datetime columns as text for
 * selects. Unwrap parses that text back by column type. GetDBType defines the column types that
 * CreateTable writes and TableExists expects to find.
 */
using System;
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Linq;

using Cyvira.Core.Util;

using MySql.Data.MySqlClient;

using static Cyvira.Core.Database.DBConnectionUtil;

namespace Cyvira.Core.Database
{
	public class MySQLConnection : DBStringConnection
	{
		public MySQLConnection(string connectionString) : base(connectionString) { }

		public override ImmutableList<ImmutableList<string>> Query(string query)
		{
			// Ensures the statement ends in a semicolon before it is sent.
			if (!query.EndsWith(";"))
				query = query + ";";

			// A fresh connection and command are opened for every call and disposed after ReadRows
			// produces the rows.
			using (var connection = new MySqlConnection(ConnectionString))
			using (var command = new MySqlCommand { Connection = connection, CommandType = CommandType.Text, CommandText = query })
				return ReadRows(connection, command);
		}

		/// <summary>
		/// The column list and value list come from the same sequence, so their positions
		/// correspond.
		/// </summary>
		public override void Insert(string table, ImmutableList<DBData> data) =>
			Query($"INSERT INTO {table} ({string.Join(",", data.Select(x => x.Column.Name))}) VALUES ({string.Join(",", data.Select(Wrap))})");

		/// <summary>
		/// Each returned row is zipped with the requested columns in order and parsed by Unwrap.
		/// </summary>
		public override ImmutableList<ImmutableList<DBData>> Select(string table, ImmutableList<DBColumn> columns) =>
			Query($"SELECT {string.Join(",", columns.Select(WrapColumn))} FROM {table}").Select(row => columns.Zip(row, Unwrap).ToImmutableList()).ToImmutableList();

		public override void CreateTable(string table, ImmutableList<DBColumn> columns) =>
			Query($"CREATE TABLE {table} ({string.Join(",", columns.Select(col => $"{col.Name} {GetDBType(col)}"))})");

		public override void DropTable(string table) =>
			Query($"DROP TABLE {table}");

		/// <summary>
		/// Uses MySQL's RENAME TABLE statement for the rename.
		/// </summary>
		public override void RenameTable(string oldTable, string newTable) =>
			Query($"RENAME TABLE {oldTable} TO {newTable}");

		public override DBTableStatus TableExists(string table, ImmutableList<DBColumn> columns)
		{
			var rows = Query($"SELECT COLUMN_NAME,DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='{table}'");

			// An empty result, or any row lacking both name and type, reports the table as
			// missing.
			if (rows.Count < 1 || rows.Any(row => row.Count < 2))
				return DBTableStatus.DoesNotExist;

			if (rows.Count == columns.Count && rows.All(row =>
			{
				var colName = row[0];
				var colType = row[1];

				// MySQL reports DATA_TYPE without precision, so "(3)" is added to match
				// DATETIME(3) from GetDBType.
				if (colType == "datetime")
					colType += "(3)";

				// The counts must be equal, and each live column must match exactly one expected
				// column by name and, ignoring case, by type.
				return columns.Count(col => col.Name == colName && GetDBType(col).ToUpper() == colType.ToUpper()) == 1;
			}))
				return DBTableStatus.Exists;
			else
				return DBTableStatus.ExistsWrongColumns;
		}

		/// <summary>
		/// Absent values become NULL, and doubles use the invariant culture. Dates are parsed on
		/// the server by STR_TO_DATE, where %T is hours:minutes:seconds and %f the fraction.
		/// </summary>
		private static string Wrap(DBData data)
		{
			switch (data)
			{
				case DBBool dbBool:
					return dbBool.Value.Match(() => "NULL", x => $"'{x}'");
				case DBString dbString:
					// MySqlHelper.EscapeString escapes quotes and other special characters, and a
					// null string is written as ''.
					return dbString.Value.Match(() => "NULL", x => $"'{MySqlHelper.EscapeString(x ?? "")}'");

				case DBDateTime dbDateTime:
					return dbDateTime.Value.Match(() => "NULL", x => "STR_TO_DATE('" + x.ToString(TimeUtil.ISODateTimeFormat) + "', '%Y-%m-%dT%T.%f')");

				case DBDouble dbDouble:
					return dbDouble.Value.Match(() => "NULL", x => x.ToString(CultureInfo.InvariantCulture));

				default:
					return data.ToString();
			}
		}

		/// <summary>
		/// DATE_FORMAT's %f emits the fraction as microseconds.
		/// </summary>
		private static string WrapColumn(DBColumn column) => column.DBType switch
		{
			DBType.DateTime => $"DATE_FORMAT({column.Name}, '%Y-%m-%dT%T.%f')",
			_ => column.Name,
		};

		/// <summary>
		/// For datetime columns, the parse format is TimeUtil.ISODateTimeFormat extended by "fff",
		/// to accept the longer fraction that %f produces.
		/// </summary>
		private static DBData Unwrap(DBColumn column, string value) => column.DBType switch
		{
			DBType.Bool => new DBBool(column.Name, value.ParseBool()),
			DBType.Int => new DBInt(column.Name, value.ParseInt()),
			DBType.Double => new DBDouble(column.Name, value.ParseDouble()),
			DBType.DateTime => new DBDateTime(column.Name, value.ParseDateTimeInvariant(TimeUtil.ISODateTimeFormat + "fff")),
			_ => new DBString(column.Name, value),
		};

		/// <summary>
		/// DATETIME(3) keeps milliseconds. Bool has no case, so bool columns become TEXT holding
		/// the text Wrap writes.
		/// </summary>
		private static string GetDBType(DBColumn column) => column.DBType switch
		{
			DBType.Int => "INT",
			DBType.Double => "DOUBLE",
			DBType.DateTime => "DATETIME(3)",

			_ => "TEXT",
		};
	}
}
