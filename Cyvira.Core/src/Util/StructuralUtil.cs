using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Cyvira.Core.Util
{
    public static class StructuralUtil
    {
        /// <summary>
        /// The runtime type paired with the structure, so equal results mean same type and
        /// structure.
        /// </summary>
        public static object TypedStructure(this IStructural source) =>
            (source.GetType(), source.Structure);

        public static StructuralEnumerable<T> Structural<T>(this IEnumerable<T> source) =>
            new StructuralEnumerable<T>(source);
    }

    /// <summary>
    /// Structural comparison of arbitrary values: sequences other than strings and
    /// IStructuralEquatable values (tuples) are compared item by item, everything else with Equals.
    /// </summary>
    public static class EqualityUtil
    {
        static readonly IEqualityComparer Comparer = new StructuralComparer();

        public static int SequenceHashCode(IEnumerable source)
        {
            var hash = new System.HashCode();
            foreach (var x in source) hash.Add(x);
            return hash.ToHashCode();
        }

        public static bool StructuralEquals(object x, object y)
        {
            if (x is IEnumerable xs && !(x is string))
                return y is IEnumerable ys && !(y is string) && EnumerableUtil.SequenceEqual(xs.Cast<object>(), ys, Comparer);
            if (x is IStructuralEquatable structural) return structural.Equals(y, Comparer);
            return Equals(x, y);
        }

        public static int StructuralHashCode(object x)
        {
            if (x is IEnumerable xs && !(x is string))
            {
                var hash = new System.HashCode();
                foreach (var item in xs) hash.Add(StructuralHashCode(item));
                return hash.ToHashCode();
            }
            if (x is IStructuralEquatable structural) return structural.GetHashCode(Comparer);
            return x?.GetHashCode() ?? 0;
        }

        sealed class StructuralComparer : IEqualityComparer
        {
            bool IEqualityComparer.Equals(object x, object y) => StructuralEquals(x, y);

            int IEqualityComparer.GetHashCode(object x) => StructuralHashCode(x);
        }
    }
}
