/*
 * Pairs a value with a name. Structure returns both as a tuple, so instances with equal values and
 * equal names give equal structures.
 */
using System;

namespace Cyvira.Core.Util
{
    public class Named<T> : Structural
    {
        public T Value { get; }

        public String Name { get; }

        public override Object Structure => (Value, Name);

        public Named(T value, String name)
        {
            Value = value;
            Name = name;
        }
    }
}
