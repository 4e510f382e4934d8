/*
 * Pairs a source type with a target type and two conversion functions. From wraps the typed
 * delegates in object-to-object delegates that cast their argument when called, so a value of the
 * wrong type fails at conversion time.
 */
using System;

namespace Cyvira.Core.Serialization
{
    public class TypeMap
    {
        public static TypeMap From<S, T>(Func<S, T> toTarget, Func<T, S> toSource) =>
            new(typeof(S), typeof(T), source => toTarget((S)source), target => toSource((T)target));

        public Type SourceType { get; }
        public Type TargetType { get; }
        public Func<object, object> ToTarget { get; }
        public Func<object, object> ToSource { get; }

        private TypeMap(
            Type sourceType,
            Type targetType,
            Func<object, object> toTarget,
            Func<object, object> toSource
        )
        {
            SourceType = sourceType;
            TargetType = targetType;
            ToTarget = toTarget;
            ToSource = toSource;
        }
    }
}
