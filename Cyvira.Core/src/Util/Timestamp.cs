/*
 * Pairs a value with the local time at which it was wrapped, both exposed as its Structure.
 */
using System;

namespace Cyvira.Core.Util
{
    public class Timestamp<T> : Structural
    {
        public T Value { get; }
        public DateTime Time { get; }

        public override object Structure => (Value, Time);

        public Timestamp(T value)
        {
            Value = value;
            Time = DateTime.Now;
        }
    }
}
