/*
 * Describes how one run of a log ended: success, or an error holding the exception raised.
 */
using System;
using Cyvira.Core.Util;

namespace Cyvira.Core.Logs
{
  public abstract class LogStatus : Structural
  {
    public Log Log { get; }
    public override object Structure => Log;
    public LogStatus(Log log) => Log = log;
  }
  public class LogSuccess : LogStatus
  {
    public LogSuccess(Log log) : base(log) { }
  }
  public class LogError : LogStatus
  {
    public Exception Error { get; }
    /// <summary>
    /// The log and its exception together make up the structure, so distinct exceptions yield
    /// distinct statuses.
    /// </summary>
    public override object Structure => (base.Structure, Error);
    public LogError(Log log, Exception error) : base(log) => Error = error;
  }
}
