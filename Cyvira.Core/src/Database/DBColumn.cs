/*
 * Names a database column with its type. The name is normalised by replacing spaces with
 * underscores and lowercasing, so "Flow Rate" becomes "flow_rate".
 */
using System;

using Cyvira.Core.Util;

namespace Cyvira.Core.Database
{
    public class DBColumn : Structural
    {
        public string Name { get; }
        public DBType DBType { get; }

        public override object Structure => (Name, DBType);

        public DBColumn(string name, DBType dbType)
        {
            Name = name.Replace(" ", "_").ToLower();
            DBType = dbType;
        }
    }
}
