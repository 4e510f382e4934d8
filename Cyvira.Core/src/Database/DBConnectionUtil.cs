/*
 * Helpers shared by the database connections: strict parsing of date text, and reading a command's
 * result set into immutable rows of strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;

using Cyvira.Core.Util;

namespace Cyvira.Core.Database
{
    public static class DBConnectionUtil
    {
        /// <summary>
        /// Parses with exactly the given format under the invariant culture. A failed parse gives
        /// an empty Option instead of throwing.
        /// </summary>
        public static Option<DateTime> ParseDateTimeInvariant(this String source, String format)
        {
            Boolean success = DateTime.TryParseExact(source,
                                                    format,
                                                    System.Globalization.CultureInfo.InvariantCulture,
                                                    System.Globalization.DateTimeStyles.None,
                                                    out DateTime result1);
            if (!success) { return default; }
            return result1.Some();
        }

        public static ImmutableList<ImmutableList<String>> ReadRows(IDbConnection connection, IDbCommand command)
        {
            // The connection is opened here and is not closed. Only the reader is disposed, so
            // closing the connection stays with the caller.
            connection.Open();
            using (var reader = command.ExecuteReader())
            {
                var results = new List<ImmutableList<String>>();
                while (reader.Read())
                {
                    var row = new List<String>();

                    for (Int32 i = 0; i < reader.FieldCount; i++)
                    {
                        // Every field is turned into text with ToString(), so column types are
                        // lost and every value in the result is a string.
                        row.Add(reader[i].ToString());
                    }
                    results.Add(row.ToImmutableList());
                }
                return results.ToImmutableList();
            }
        }
    }
}
