/*
 * Writes one row per run into a database table: a DateTime column "Time" and one double column per
 * log entry. The connection object is rebuilt whenever the connection type or the connection
 * string changes, and it is kept in a Locked holder that RunCore reads once per run. Each run
 * checks the table's schema against the expected columns. It creates a missing table; a table with
 * other columns is renamed with an "_old_" suffix, recreated, and a migration event is published.
 * Failed entry reads are inserted as empty values, and the statuses of all entries are published
 * before the insert.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Cyvira.Core.Database;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;

namespace Cyvira.Core.Logs {
    public class DBLog : Log {
        // Changes

        private readonly Signal<DBConnectionType> _DBConnectionType;
        public override Changes Changes => base.Changes.With(DBConnectionTypeChanges).With(DBConnectionStringChanges).With(TableNameChanges);

        public DBConnectionType DBConnectionType {
            get => _DBConnectionType.Value;
            set {
                _DBConnectionType.Value = value;
                // Rebuilt from the new type and the current connection string, so the two always
                // describe the same connection.
                DBConnection.Value = value.Construct(DBConnectionString);
            }
        }
        public IObservable<DBConnectionType> DBConnectionTypeChanges => _DBConnectionType.Values;

        private readonly Signal<string> _DBConnectionString;
        public string DBConnectionString {
            get => _DBConnectionString.Value;
            set {
                _DBConnectionString.Value = value;
                // Rebuilt with the current type so that changing only the string still takes
                // effect on the next run.
                DBConnection.Value = DBConnectionType.Construct(value);
            }
        }
        public IObservable<string> DBConnectionStringChanges => _DBConnectionString.Values;

        private readonly Signal<string> _TableName;
        public string TableName {
            get => _TableName.Value;
            set => _TableName.Value = value;
        }
        public IObservable<string> TableNameChanges => _TableName.Values;

        private readonly Locked<DBStringConnection> DBConnection;

        public DBLog(
            string name,
            TimeSpan rate,
            ImmutableList<LogEntry> entries,
            DBConnectionType dbConnectionType,
            string dbConnectionString,
            string tableName,
            string? customDateTimeFormat = null,
            bool appendElapsedTimeColumn = false
        ) : base(name, rate, entries, customDateTimeFormat, appendElapsedTimeColumn) {
            _DBConnectionType = dbConnectionType.Signal();
            _DBConnectionString = dbConnectionString.Signal();
            _TableName = tableName.Signal();
            // The initial connection is built here because the property setters, which normally
            // rebuild it, are not used during construction.
            DBConnection = dbConnectionType.Construct(dbConnectionString).Locked();
        }

        protected override async Task RunCore(DateTime now) {
            var entries = Entries;
            // Column order is Time first, then the entries in Entries order; the row below is
            // built in the same order.
            var columns =
                entries
                    .Select(x => new DBColumn(x.Name, DBType.Double))
                    .Prepend(new DBColumn("Time", DBType.DateTime))
                    .ToImmutableList();

            // Connection and table name are read once, so a property change during a run cannot
            // split one run's check, create and insert across two connections or tables.
            var connection = DBConnection.Value;
            var tableName = TableName;

            // The check compares both the column names and their DB types against the existing
            // table.
            var exists = connection.TableExists(tableName, columns);
            if(exists == DBTableStatus.DoesNotExist) {
                connection.CreateTable(tableName, columns);
            } else if(exists == DBTableStatus.ExistsWrongColumns) {
                // The old table gets "_old_" plus the run time in PlainDateTimeFormat.
                var oldName = $"{tableName}_old_{now.ToString(TimeUtil.PlainDateTimeFormat)}";
                connection.RenameTable(tableName, oldName);

                connection.CreateTable(tableName, columns);

                _Migration.OnNext(new LogMigration(this, oldName, tableName));
            }

            var entriesStatus = new System.Collections.Generic.List<LogEntryStatus>();
            var row =
                (await Task.WhenAll(
                    entries.Select(async x => {
                        try {
                            return
                                new DBDouble(x.Name, await x.Value.GetValue()).Also(_ => { lock(entriesStatus) { entriesStatus.Add(new LogEntrySuccess(x)); } });
                        } catch(Exception e) {
                            lock(entriesStatus) { entriesStatus.Add(new LogEntryError(x, e)); }
                            // A failed read becomes an empty Option under the same column name, so
                            // the row still has a value for every column.
                            return new DBDouble(x.Name, Option<double>.None);
                        }
                    })
                ))
                .Select(x => x as DBData)
                .Prepend(new DBDateTime("Time", now))
                .ToImmutableList();
            
            _EntriesStatus.OnNext(new LogEntriesStatus(this, entriesStatus.ToImmutableList()));
            
            // The insert uses the connection captured at the start of the run, even if a setter
            // has since replaced it.
            connection.Insert(tableName, row);
        }
    }
}
