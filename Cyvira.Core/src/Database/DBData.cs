/*
 * Column-bound values for database rows. DBData pairs a DBColumn with an untyped optional value,
 * and DBData<T> also keeps the typed Option. Five subclasses fix the DBType for bool, int, double,
 * DateTime and string.
 */
using System;

using Cyvira.Core.Util;
namespace Cyvira.Core.Database
{
    public abstract class DBData : Structural
    {
        public DBColumn Column { get; }
        public OptionRaw RawValue { get; }

        public override object Structure => Column;

        public DBData(DBColumn column, OptionRaw rawValue)
        {
            Column = column;
            RawValue = rawValue;
        }

        /// <summary>
        /// An empty value prints as NULL. Otherwise the value's own ToString() is used, which for
        /// numbers depends on the current culture.
        /// </summary>
        public override String ToString()
        {
            Boolean hasValue = RawValue.HasValueRaw(out Object value);
            if (!hasValue) { return "NULL"; }
            return value.ToString();
        }
    }

    public abstract class DBData<T> : DBData
    {
        public Option<T> Value { get; }

        /// <summary>
        /// Structure includes the typed value as well as the column, whereas the untyped base uses
        /// the column alone.
        /// </summary>
        public override Object Structure => (base.Structure, Value);

        public DBData(String columnName, DBType dbType, Option<T> value)
            : base(new DBColumn(columnName, dbType),
                                   value)
        {
            Value = value;
        }
    }

    public class DBBool : DBData<Boolean>
    {
        public DBBool(String columnName, Option<Boolean> value)
            : base(columnName, DBType.Bool, value) { }
    }

    public class DBInt : DBData<int>
    {
        public DBInt(String columnName, Option<int> value)
            : base(columnName, DBType.Int, value) { }
    }

    public class DBDouble : DBData<double>
    {
        public DBDouble(String columnName, Option<double> value)
            : base(columnName, DBType.Double, value) { }
    }

    public class DBDateTime : DBData<DateTime>
    {
        public DBDateTime(String columnName, Option<DateTime> value)
            : base(columnName, DBType.DateTime, value) { }

        /// <summary>
        /// Dates are written in the round-trip "o" format instead of the base ToString(), and an
        /// empty value still prints as NULL.
        /// </summary>
        public override String ToString()
        {
            return Value.Match(() => "NULL",
                               x => x.ToString("o"));
        }
    }

    public class DBString : DBData<String>
    {
        public DBString(String columnName, Option<String> value)
            : base(columnName, DBType.String, value) { }
    }
}
