using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Cyvira.Core.Util
{
    public static class EnumerableUtil
    {
        /// <summary>
        /// Same length and pairwise equal items; a null comparer compares with Equals.
        /// </summary>
        public static bool SequenceEqual<T>(IEnumerable<T> first, IEnumerable second, IEqualityComparer comparer)
        {
            using var a = first.GetEnumerator();
            var b = second.GetEnumerator();
            while (true)
            {
                var hasA = a.MoveNext();
                if (hasA != b.MoveNext()) return false;
                if (!hasA) return true;
                if (!(comparer?.Equals(a.Current, b.Current) ?? Equals(a.Current, b.Current))) return false;
            }
        }

        public static Option<T> TryFind<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            foreach (var x in source)
                if (predicate(x)) return x;
            return Option<T>.None;
        }

        public static Option<T> FirstOrNone<T>(this IEnumerable<T> source) => source.TryFind(_ => true);

        /// <summary>
        /// -1 when no item matches.
        /// </summary>
        public static int FirstIndexWhere<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            var index = 0;
            foreach (var x in source)
            {
                if (predicate(x)) return index;
                index++;
            }
            return -1;
        }

        /// <summary>
        /// Pre-order depth-first walk from root. A child equal to a node on its own path is a cycle:
        /// it is skipped and hasCycles is set.
        /// </summary>
        public static ImmutableList<T> TreeDFS<T>(T root, Func<T, IEnumerable<T>> children, out bool hasCycles)
        {
            var result = ImmutableList.CreateBuilder<T>();
            var path = new List<T>();
            var cycles = false;

            void Visit(T node)
            {
                if (path.Contains(node))
                {
                    cycles = true;
                    return;
                }
                result.Add(node);
                path.Add(node);
                foreach (var child in children(node)) Visit(child);
                path.RemoveAt(path.Count - 1);
            }

            Visit(root);
            hasCycles = cycles;
            return result.ToImmutable();
        }

        public static Option<V> ValueByKey<K, V>(this IEnumerable<(K, V)> source, K key)
        {
            foreach (var (k, v) in source)
                if (EqualityComparer<K>.Default.Equals(k, key)) return v;
            return Option<V>.None;
        }

        public static Option<K> KeyByValue<K, V>(this IEnumerable<(K, V)> source, V value)
        {
            foreach (var (k, v) in source)
                if (EqualityComparer<V>.Default.Equals(v, value)) return k;
            return Option<K>.None;
        }

        /// <summary>
        /// Keeps the first item of each group of similar items, in order.
        /// </summary>
        public static IEnumerable<T> DistinctSimilar<T>(this IEnumerable<T> source) where T : ISimilar<T>
        {
            var kept = new List<T>();
            foreach (var x in source)
                if (!kept.Any(y => y.Similar(x))) kept.Add(x);
            return kept;
        }

        /// <summary>
        /// Repeats the sequence endlessly; an empty sequence stays empty.
        /// </summary>
        public static IEnumerable<T> Cycle<T>(this IEnumerable<T> source)
        {
            while (true)
            {
                var any = false;
                foreach (var x in source)
                {
                    any = true;
                    yield return x;
                }
                if (!any) yield break;
            }
        }

        /// <summary>
        /// Consecutive chunks of at most size items.
        /// </summary>
        public static IEnumerable<ImmutableList<T>> Split<T>(this IEnumerable<T> source, int size) =>
            source.Chunk(size).Select(x => x.ToImmutableList());

        public static IEnumerable<(T value, int index)> WithIndices<T>(this IEnumerable<T> source) =>
            source.Select((x, i) => (x, i));

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var x in source) action(x);
        }

        /// <summary>
        /// The item with the largest key, and that key. Among equal keys the first item wins when
        /// first is true, the last one otherwise. Throws on an empty sequence.
        /// </summary>
        public static (T max, K key) MaxBy<T, K>(this IEnumerable<T> source, Func<T, K> selector, bool first)
        {
            var comparer = Comparer<K>.Default;
            var found = false;
            var max = default(T);
            var maxKey = default(K);
            foreach (var x in source)
            {
                var key = selector(x);
                var order = found ? comparer.Compare(key, maxKey) : 1;
                if (order > 0 || (order == 0 && !first))
                {
                    found = true;
                    max = x;
                    maxKey = key;
                }
            }
            if (!found) throw new InvalidOperationException("Sequence contains no elements.");
            return (max, maxKey);
        }
    }
}
