/*
 * Logs are run against files in a per-test temporary folder and, for DBLog, against PostgreSQL and
 * MySQL servers. Values come from custom numeric variables registered through Variable, so a test
 * can call UpdateValue between two Run calls and see the new value in the next row or table.
 * Dispose removes the folder, and the database test drops every table it touched in a finally
 * block. Times are checked with a ten-second tolerance in AssertNear, because rows carry the
 * moment Run executed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Cyvira.Core.Charts;
using Cyvira.Core.CustomValues;
using Cyvira.Core.Database;
using Cyvira.Core.Devices;
using Cyvira.Core.Logs;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Xunit;

namespace Cyvira.Core.Tests
{
    // CSV and database logs, log entries, LogManager status, the serial traffic log and charts,
    // with values from custom numeric variables.
    public class LogTests : IDisposable
    {
        /// <summary>
        /// One shared app instance; variables added through it are not removed by any test here.
        /// </summary>
        private static readonly TestApp Manager = TestApp.Instance;

        /// <summary>
        /// The FV_PGSQL and FV_MYSQL environment variables override these local defaults.
        /// </summary>
        private static readonly string PgSql = Environment.GetEnvironmentVariable("FV_PGSQL")
            ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=flowvision_test";
        private static readonly string MySql = Environment.GetEnvironmentVariable("FV_MYSQL")
            ?? "Server=127.0.0.1;Port=53306;Uid=flowvision;Pwd=flowvision;Database=flowvision_test;SslMode=Disabled";

        /// <summary>
        /// Registers the variable and returns the stored instance, for UpdateValue, together with a
        /// value that looks the variable up by ID on every read. Because of that lookup, an update
        /// made later is seen by logs and charts, and an unknown ID yields None.
        /// </summary>
        private static async Task<(CustomNumericVariable variable, UserValue<double> value)> Variable(string name, double initial)
        {
            var unique = await Manager.CustomValueManager.Add(new CustomNumericVariable(name, initial));
            var reference = new CustomNumericVariableReference(unique.ID, id => Manager.CustomValueManager.CustomNumericVariables.TryFind(x => x.ID == id).Map(x => x.Value));
            return ((CustomNumericVariable)unique.Value, new CustomNumericVariableReferenceValue(reference));
        }

        /// <summary>
        /// xUnit creates a class instance per test, so each test gets its own folder name. The
        /// folder is not created here; the serial and chart tests create it themselves.
        /// </summary>
        private readonly string Dir = Path.Combine(Path.GetTempPath(), "fv-logtests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        }

        private string TempFile(string name) => Path.Combine(Dir, name);

        /// <summary>
        /// Duration makes the check symmetric, so a time up to ten seconds early or late passes.
        /// </summary>
        private static void AssertNear(DateTime expected, DateTime actual) =>
            Assert.True((expected - actual).Duration() < TimeSpan.FromSeconds(10), $"{actual:o} is not near {expected:o}");

        [Fact]
        public async Task CsvLog_WritesHeaderAndTimedRows()
        {
            var (flow, flowValue) = await Variable("Flow", 1.5);
            var (_, pressureValue) = await Variable("Pressure", 20);
            var path = TempFile("flow.csv");
            var log = new CSVLog("Flow log", TimeSpan.FromSeconds(1),
                ImmutableList.Create(new LogEntry("Flow", flowValue), new LogEntry("Pressure", pressureValue)),
                path, Option<TimeSpan>.None);

            // Two runs with a change in between give two rows: 1.5,20 and then 2.5,20. Pressure is
            // unchanged.
            await log.Run();
            flow.UpdateValue(2.5);
            await log.Run();

            var lines = File.ReadAllLines(path);
            Assert.Equal(3, lines.Length);
            Assert.Equal("Time,Flow,Pressure", lines[0]);
            // Skip(1) drops the Time cell, which the loop below parses with the ISO format.
            Assert.Equal(new[] { "1.5", "20" }, lines[1].Split(',').Skip(1));
            Assert.Equal(new[] { "2.5", "20" }, lines[2].Split(',').Skip(1));
            foreach (var line in lines.Skip(1))
                AssertNear(DateTime.Now, DateTime.ParseExact(line.Split(',')[0], TimeUtil.ISODateTimeFormat, CultureInfo.InvariantCulture));
        }

        [Fact]
        public async Task LogEntries_ChooseColumns_AndChangedEntriesMoveTheOldFile()
        {
            // The name "Flow rate" is rejected when the entry is built, while "Temperature" with
            // the same kind of value is accepted in the database test.
            Assert.Throws<InvalidOperationException>(() => new LogEntry("Flow rate", new ConstantNumericValue(1)));

            var (_, flowValue) = await Variable("Flow", 3);
            // The lookup always returns None, giving an entry that cannot be read.
            var missing = new CustomNumericVariableReferenceValue(new CustomNumericVariableReference(Guid.NewGuid(), _ => Option<CustomNumericVariable>.None));
            var path = TempFile("entries.csv");
            var log = new CSVLog("Entries log", TimeSpan.FromSeconds(1),
                ImmutableList.Create(new LogEntry("Flow", flowValue), new LogEntry("Missing", missing)),
                path, Option<TimeSpan>.None, customDateTimeFormat: "dd.MM.yyyy HH:mm:ss", appendElapsedTimeColumn: true);
            var statuses = new List<LogEntriesStatus>();
            var migrations = new List<LogMigration>();
            using var statusSub = log.EntriesStatus.Subscribe(statuses.Add);
            using var migrationSub = log.Migration.Subscribe(migrations.Add);

            await log.Run();

            var lines = File.ReadAllLines(path);
            Assert.Equal("Time,Elapsed,Flow,Missing", lines[0]);
            var cells = lines[1].Split(',');
            AssertNear(DateTime.Now, DateTime.ParseExact(cells[0], "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            Assert.True(TimeSpan.ParseExact(cells[1], "c", CultureInfo.InvariantCulture) < TimeSpan.FromSeconds(10));
            // An unreadable entry writes "---" and is reported as LogEntryError, but the row is
            // still written.
            Assert.Equal(new[] { "3", "---" }, cells.Skip(2));
            var entryStatus = Assert.Single(statuses).Status;
            Assert.IsType<LogEntrySuccess>(entryStatus.Single(x => x.LogEntry.Name == "Flow"));
            Assert.IsType<LogEntryError>(entryStatus.Single(x => x.LogEntry.Name == "Missing"));

            // Dropping Missing changes the columns. The next Run moves the old file to a name
            // starting with entries_old_ in the same folder and starts a new file holding only the
            // new header and one row.
            log.Entries = log.Entries.RemoveAt(1);
            await log.Run();

            var migration = Assert.Single(migrations);
            Assert.StartsWith(Path.Combine(Path.GetDirectoryName(path), "entries_old_"), migration.OldName);
            Assert.Equal("Time,Elapsed,Flow,Missing", File.ReadLines(migration.OldName).First());
            lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            Assert.Equal("Time,Elapsed,Flow", lines[0]);
        }

        [Theory]
        [InlineData(DBConnectionType.PostgreSQL)]
        [InlineData(DBConnectionType.MySQL)]
        public async Task DbLog_CreatesFillsAndMigratesItsTable(DBConnectionType type)
        {
            var connectionString = type == DBConnectionType.PostgreSQL ? PgSql : MySql;
            // A random eight-character suffix keeps tables from separate runs apart.
            var table = "fv_log_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var (flow, flowValue) = await Variable("Flow", 1.5);
            // A value with many digits checks that doubles come back exactly.
            var (_, pressureValue) = await Variable("Pressure", 14.6959488);
            var log = new DBLog("DB log", TimeSpan.FromSeconds(1),
                ImmutableList.Create(new LogEntry("Flow", flowValue), new LogEntry("Pressure", pressureValue)),
                type, connectionString, table);
            var migrations = new List<LogMigration>();
            using var migrationSub = log.Migration.Subscribe(migrations.Add);
            var connection = type.Construct(connectionString);
            var columns = ImmutableList.Create(new DBColumn("Time", DBType.DateTime), new DBColumn("Flow", DBType.Double), new DBColumn("Pressure", DBType.Double));
            try
            {
                await log.Run();
                flow.UpdateValue(2.5);
                await log.Run();

                var rows = connection.Select(table, columns);
                Assert.Equal(2, rows.Count);
                Assert.Equal(new DBData[] { new DBDouble("Flow", 1.5), new DBDouble("Pressure", 14.6959488) }, rows[0].Skip(1));
                Assert.Equal(new DBData[] { new DBDouble("Flow", 2.5), new DBDouble("Pressure", 14.6959488) }, rows[1].Skip(1));
                foreach (var row in rows)
                    AssertNear(DateTime.Now, ((DBDateTime)row[0]).Value.RequireValue("no time"));
                // Unchanged entries only add rows, so no migration is reported yet.
                Assert.Empty(migrations);

                // Adding Temperature changes the table layout. The old table is renamed with
                // _old_, eight digits, an underscore and six digits, and keeps both earlier rows;
                // the new table holds only the third row.
                log.Entries = log.Entries.Add(new LogEntry("Temperature", new ConstantNumericValue(21.5)));
                await log.Run();

                var migration = Assert.Single(migrations);
                Assert.Equal(table, migration.NewName);
                Assert.Matches("^" + table + @"_old_\d{8}_\d{6}$", migration.OldName);
                Assert.Equal(2, connection.Select(migration.OldName, columns).Count);
                var row3 = Assert.Single(connection.Select(table, columns.Add(new DBColumn("Temperature", DBType.Double))));
                Assert.Equal(new DBDouble("Temperature", 21.5), row3[3]);
            }
            finally
            {
                // Failures are ignored so that dropping a table that was never created does not
                // hide the test result.
                foreach (var name in migrations.Select(x => x.OldName).Append(table))
                    try { connection.DropTable(name); } catch { }
            }
        }

        [Fact]
        public async Task LogManagerStatus_ReflectsRunningLogs_AndReportsABadConnectionString()
        {
            var (_, flowValue) = await Variable("Flow", 7);
            var entries = ImmutableList.Create(new LogEntry("Flow", flowValue));
            var logs = new LogManager();
            var csv = await logs.Add(new CSVLog("CSV", TimeSpan.FromMilliseconds(100), entries, TempFile("running.csv"), Option<TimeSpan>.None));
            // The unknown keyword in this connection string must come back as an ArgumentException
            // that names it.
            var db = await logs.Add(new DBLog("DB", TimeSpan.FromMilliseconds(100), entries, DBConnectionType.PostgreSQL, "Host=127.0.0.1;Bogus=1", "fv_bad"));

            csv.Value.Start();
            db.Value.Start();
            Assert.True(csv.Value.Enabled);
            // Status can be published before both logs report, so the filter waits up to ten
            // seconds for a list of two.
            var status = await logs.Status.Where(xs => xs.Count == 2).FirstAsync().Timeout(TimeSpan.FromSeconds(10));

            Assert.IsType<LogSuccess>(status.Single(x => x.Log == csv.Value));
            var error = Assert.IsType<LogError>(status.Single(x => x.Log == db.Value));
            Assert.IsType<ArgumentException>(error.Error);
            Assert.Contains("bogus", error.Error.Message, StringComparison.OrdinalIgnoreCase);

            await logs.Remove(csv.ID);
            await logs.Remove(db.ID);
            // Removing a log from the manager leaves it disabled.
            Assert.False(csv.Value.Enabled);
            Assert.False(db.Value.Enabled);
        }

        [Fact]
        public void SerialLogger_WritesReadWriteAndErrorLines()
        {
            var path = TempFile("serial.csv");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Earlier content is replaced, since the expected file begins with the header.
            File.WriteAllText(path, "earlier session" + Environment.NewLine);
            var connection = new SerialPortConnection("/tmp/ttyFV0", 19200);
            var logger = new SerialLogger(path);

            logger.Append("A", SerialLogger.Type.Write, connection, new TimeSpan(0, 1, 2, 3, 450));
            // Double quotes in the data become single quotes, so each cell stays one quoted field.
            // Response times print with three decimals: 12.5 ms gives "12.500".
            logger.Append("A +014.50 \"Air\"", SerialLogger.Type.Read, connection, new TimeSpan(0, 1, 2, 3, 470), (TimeSpan.FromMilliseconds(12.5), TimeSpan.FromMilliseconds(20)));
            // Times print as days:hours:minutes:seconds.milliseconds: one day and 5 ms gives
            // "01:00:00:00.005". Without response times, the last two cells are empty.
            logger.Append("Timed out", SerialLogger.Type.Error, connection, new TimeSpan(1, 0, 0, 0, 5));

            Assert.Equal(new[]
            {
                "Data,Type,Connection,Time,Initial_Response_ms,Total_Response_ms",
                "\"A\",\"Write\",\"/tmp/ttyFV0 - 19200\",\"00:01:02:03.450\",\"\",\"\"",
                "\"A +014.50 'Air'\",\"Read\",\"/tmp/ttyFV0 - 19200\",\"00:01:02:03.470\",\"12.500\",\"20.000\"",
                "\"Timed out\",\"Error\",\"/tmp/ttyFV0 - 19200\",\"01:00:00:00.005\",\"\",\"\"",
            }, File.ReadAllLines(path));
        }

        [Fact]
        public async Task ChartSeries_ReadTheirValues_AndTheChartSavesAndLoads()
        {
            var (flow, flowValue) = await Variable("ChartFlow", 4.5);
            var charts = new ChartManager();
            var chart = await charts.Add(new Chart("Flow chart", ImmutableList.Create(new ChartSeries("Flow", flowValue, Color.Red, false))));
            Assert.Equal(4.5, await chart.Value.Series.Single().Value.GetValue());

            var path = TempFile("Charts.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await Manager.JSONService.SerializeToFile(path, charts.Items);
            // Saved as a list of Unique<Chart> and read back as the same type, so the ID survives.
            var loaded = Assert.Single(await Manager.JSONService.DeserializeFromFile<ImmutableList<Unique<Chart>>>(path));

            Assert.Equal(chart.ID, loaded.ID);
            Assert.Equal("Flow chart", loaded.Value.Name);
            var series = Assert.Single(loaded.Value.Series);
            Assert.Equal("Flow", series.Name);
            Assert.Equal(Color.Red.ToArgb(), series.Color.ToArgb());
            Assert.False(series.AutoGenerateName);
            // After loading, the series still follows the variable, so an update made now is read
            // back.
            flow.UpdateValue(6);
            Assert.Equal(6, await series.Value.GetValue());
        }
    }
}
