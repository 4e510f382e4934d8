/*
 * Records that a log entry was renamed from OldName to NewName within a given log.
 */
using System.Collections.Immutable;
using Cyvira.Core.Util;

namespace Cyvira.Core.Logs
{
  public class LogMigration : Structural
  {
    public Log Log { get; }
    public string OldName { get; }
    public string NewName { get; }
    /// <summary>
    /// All three values form the structure.
    /// </summary>
    public override object Structure => (Log, OldName, NewName);
    public LogMigration(Log log, string oldName, string newName)
    {
      Log = log;
      OldName = oldName;
      NewName = newName;
    }
  }
}
