/*
 * Reports per-entry results for one run: a LogEntriesStatus bundles a Log with one LogEntryStatus
 * per entry, each being either a success or an error carrying its exception.
 */
using System;
using System.Collections.Immutable;
using Cyvira.Core.Util;

namespace Cyvira.Core.Logs
{
  public class LogEntriesStatus : Structural
  {
    public Log Log { get; }
    public ImmutableList<LogEntryStatus> Status { get; }
    /// <summary>
    /// Equality-relevant structure is the log plus the list of entry results.
    /// </summary>
    public override object Structure => (Log, Status);
    public LogEntriesStatus(Log log, ImmutableList<LogEntryStatus> status)
    {
      Log = log;
      Status = status;
    }
  }
  public abstract class LogEntryStatus : Structural
  {
    public LogEntry LogEntry { get; }
    public override object Structure => LogEntry;
    public LogEntryStatus(LogEntry logEntry) => LogEntry = logEntry;
    }
  public class LogEntrySuccess : LogEntryStatus
  {
    public LogEntrySuccess(LogEntry logEntry) : base(logEntry) { }
  }
  public class LogEntryError : LogEntryStatus
  {
    public Exception Error { get; }
    /// <summary>
    /// The entry and the exception together form the structure, so two errors for the same entry
    /// differ when their exceptions differ.
    /// </summary>
    public override object Structure => (base.Structure, Error);
    public LogEntryError(LogEntry logEntry, Exception error) : base(logEntry) => Error = error;
  }
}
