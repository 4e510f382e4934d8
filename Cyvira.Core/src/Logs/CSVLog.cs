/*
 * Appends one CSV row per run to a file: a timestamp, an optional elapsed-time column, then one
 * value per log entry. Before each write it reads the file's header and compares it with the
 * expected columns. A missing file is created with a header. A file with a different header is
 * moved aside under an "_old_" name, a fresh file is started and a migration event is published.
 * When Split is set, the file name gets a timestamp suffix that advances once Split has passed, so
 * output rolls over into new files. The success or failure of each entry is published as a status
 * list before the row is appended.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cyvira.Core.Database;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;

namespace Cyvira.Core.Logs {
    public class CSVLog : Log {
        // Changes

        private readonly Signal<string> _Path;
        public override Changes Changes => base.Changes.With(PathChanges).With(SplitChanges).With(SkipValidationChanges);

        public string Path {
            get => _Path.Value;
            set => _Path.Value = value;
        }
        public IObservable<string> PathChanges => _Path.Values;

        private readonly Signal<Option<TimeSpan>> _Split;
        public Option<TimeSpan> Split {
            get => _Split.Value;
            set => _Split.Value = value;
        }
        public IObservable<Option<TimeSpan>> SplitChanges => _Split.Values;

        private readonly Signal<bool> _SkipValidation;
        [System.ComponentModel.DefaultValue(false)]
        [Newtonsoft.Json.JsonProperty(DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Populate)]
        public bool SkipValidation {
            get => _SkipValidation.Value;
            set => _SkipValidation.Value = value;
        }
        public IObservable<bool> SkipValidationChanges => _SkipValidation.Values;

        /// <summary>
        /// Starts empty; the first RunCore call sets it to that run's time, so the first run never
        /// rolls over.
        /// </summary>
        private readonly Locked<Option<DateTime>> LastSplit = Option<DateTime>.None.Locked();
        /// <summary>
        /// Starts at construction time, so the first split file is named after when the log was
        /// built, not after its first run.
        /// </summary>
        private readonly Locked<DateTime> SplitSuffix = DateTime.Now.Locked();

        public CSVLog(
            string name,
            TimeSpan rate,
            ImmutableList<LogEntry> entries,
            string path,
            Option<TimeSpan> split,
            bool? skipValidation = null,
            string? customDateTimeFormat = null,
            bool appendElapsedTimeColumn = false
        ) : base(name, rate, entries, customDateTimeFormat, appendElapsedTimeColumn) {
            _Path = path.Signal();
            _Split = split.Signal();
            // A null skipValidation means validation is not skipped.
            _SkipValidation = skipValidation is bool x ? x.Signal() : false.Signal();
        }

        protected override async Task RunCore(DateTime now) {
            var path = Path;
            var dir = System.IO.Path.GetDirectoryName(path);
            var pathName = System.IO.Path.GetFileNameWithoutExtension(path);
            var extension = System.IO.Path.GetExtension(path);

            // Example with a one-hour split: the first run at 10:00 stores 10:00. A run at 10:59
            // keeps the suffix. A run at 11:00 moves both LastSplit and SuffixSplit to 11:00. A
            // zero or negative split changes the suffix on every run.
            var lastSplit = LastSplit.Value.Or(() => now.Also(x => LastSplit.Value = x));
            if(Split.HasValue(out var split)) {
                if(now >= lastSplit + split) {
                    LastSplit.Value = now;
                    SplitSuffix.Value = now;
                }

                // The suffix goes between the base name and the extension: data.csv becomes
                // data_<year_month_day_hour_minute_second>.csv in the same directory.
                path = System.IO.Path.Join(dir, $"{pathName}_{SplitSuffix.Value:yyyy_MM_dd_HH_mm_ss}{extension}");
                // Recomputed from the suffixed path so that an "_old_" rename below keeps the
                // split suffix in its name.
                dir = System.IO.Path.GetDirectoryName(path);
                pathName = System.IO.Path.GetFileNameWithoutExtension(path);
                extension = System.IO.Path.GetExtension(path);
            }

            var entries = Entries;
            var columns =
                entries
                    .Select(x => x.Name);
            if(AppendElapsedTimeColumn)
                columns = columns.Prepend("Elapsed");
            // Prepend puts items in front, so the final order is Time, then Elapsed if enabled,
            // then the entry names in Entries order.
            columns = columns.Prepend("Time");
            
            // With SkipValidation the header is never read and no file is created here; if the
            // file is missing, the append at the end creates it with no header row.
            DBTableStatus exists = SkipValidation ? DBTableStatus.Exists : CSVExists(path, columns);
            if(exists == DBTableStatus.DoesNotExist) {
                // GetDirectoryName gives an empty result for a bare file name, and CreateDirectory
                // would throw on that.
                if(!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                await File.WriteAllTextAsync(path, String.Join(",", columns) + Environment.NewLine);
            } else if(exists == DBTableStatus.ExistsWrongColumns) {
                // The old file stays in the same directory and gets "_old_" plus the run time in
                // PlainDateTimeFormat.
                var oldPath = System.IO.Path.Join(dir, $"{pathName}_old_{now.ToString(TimeUtil.PlainDateTimeFormat)}{extension}");
                File.Move(path, oldPath);

                if(!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                await File.WriteAllTextAsync(path, String.Join(",", columns) + Environment.NewLine);

                // The event carries the moved file's full path and the current file's base name,
                // without its directory or extension.
                _Migration.OnNext(new LogMigration(this, oldPath, pathName));
            }
            
            var entriesStatus = new System.Collections.Generic.List<LogEntryStatus>();
            var row =
                await Task.WhenAll(
                    entries.Select(async x => {
                        try {
                            // Statuses are added as the reads finish, so their order can differ
                            // from column order; the lock is needed because the continuations can
                            // run on different threads.
                            return (await x.Value.GetValue()).ToStringFull().Also(_ => { lock(entriesStatus) entriesStatus.Add(new LogEntrySuccess(x)); });
                        } catch(Exception e) {
                            lock(entriesStatus) entriesStatus.Add(new LogEntryError(x, e));
                            // A failed read writes "---" in place of that value so the row keeps
                            // its column count.
                            return "---";
                        }
                    })
                );
            if(AppendElapsedTimeColumn)
                row = row.Prepend((now - (FirstRunTimestamp ?? DateTime.Now)).ToString("c")).ToArray();
            // A null or empty CustomDateTimeFormat falls back to the ISO format.
            row = row.Prepend(now.ToString(string.IsNullOrEmpty(CustomDateTimeFormat) ? TimeUtil.ISODateTimeFormat : CustomDateTimeFormat)).ToArray();
            
            // Statuses are published before the append, so they are reported even if the file
            // write then throws.
            _EntriesStatus.OnNext(new LogEntriesStatus(this, entriesStatus.ToImmutableList()));
            
            await File.AppendAllTextAsync(path, String.Join(",", row) + Environment.NewLine);
        }

        // Returns whether the CSV exists or not and has alined predicted columns
        private static DBTableStatus CSVExists(string path, System.Collections.Generic.IEnumerable<string> columns) {
            // An existing but empty file has no header line, so it counts as wrong columns and
            // gets moved aside. A header "Time,A,B" checked against Time, A, C also fails, because
            // SequenceEqual compares names and their order.
            if(File.Exists(path))
                if(File.ReadLines(path).FirstOrNone().HasValue(out var header) && header.Split(',').SequenceEqual(columns))
                    return DBTableStatus.Exists;
                else
                    return DBTableStatus.ExistsWrongColumns;
            else
                return DBTableStatus.DoesNotExist;
        }
    }
}
