/*
 * Defines one named column of a log, whose value is a user-defined expression, and rejects invalid
 * names when it is constructed.
 */
using System;
using System.Text.RegularExpressions;
using Cyvira.Core.Values;
using Cyvira.Core.Util;

namespace Cyvira.Core.Logs
{
  public class LogEntry : Structural
  {
    public string Name { get; }
    public UserValue<double> Value { get; }
    public bool AutoGenerateName { get; }
    /// <summary>
    /// AutoGenerateName is left out of the structure, so entries differing only in that flag
    /// compare as equal.
    /// </summary>
    public override object Structure => (Name, Value);
    public LogEntry(string name, UserValue<double> value, Option<bool> autoGenerateName = default)
    {
      // An empty name fails because + needs at least one word character.
      var match = Regex.Match(name, @"^\w+$");
      if (!match.Success) throw new InvalidOperationException("Log entry name must consist only of letters, numbers, and underscores.");

      Name = name;
      Value = value;
      // Defaults to false when no option is supplied.
      AutoGenerateName = autoGenerateName.Or(() => false);
    }
  }
}
