/*
 * Adapts KeyedInputQuery to bodies that need only a key by fixing the input to Unit.Default. Each
 * call delegates to the inner query, so each key still gets its own lazily created query. Refresh
 * reruns the query of every key seen so far.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Cyvira.Core.Util;

namespace Cyvira.Core.Timing
{
    public class KeyedQuery<TKey, TOutput>
    {
        readonly KeyedInputQuery<TKey, Unit, TOutput> Query;

        public KeyedQuery
        (
            Func<TKey, Task<TOutput>> body,
            Func<TKey, object> keyStructure = null
        )
        {
            // The adapter ignores the Unit argument. keyStructure passes through unchanged, so
            // null still selects the default of using the key itself.
            Query = new KeyedInputQuery<TKey, Unit, TOutput>
            (
                async (TKey key, Unit _) => await body(key),
                keyStructure
            );
        }

        public IObservable<TOutput> Results(TKey key) =>
            Query.Results(key);
        public IObservable<TOutput> ResultsWithDuplicates(TKey key) =>
            Query.ResultsWithDuplicates(key);
        public Option<TOutput> Result(TKey key) =>
            Query.Result(key);

        public async Task<TOutput> Run(TKey key, int attempts = 3) =>
            await Query.Run(key, Unit.Default, attempts);

        public async Task<TOutput> ResultOrRun
        (
            TKey key,
            int attempts = 3
        ) => await Query.ResultOrRun(key, Unit.Default, attempts);

        public async Task<TOutput> ResultOrRun
        (
            TKey key,
            TimeSpan expiration,
            int attempts = 3
        )
        {
            return await Query.ResultOrRun(key, Unit.Default, expiration, attempts);
        }

        public async Task Refresh(int attempts = 3)
        {
            // This reruns the queries for all keys requested so far, not one key.
            await Query.Refresh(Unit.Default, attempts);
        }
    }
}
