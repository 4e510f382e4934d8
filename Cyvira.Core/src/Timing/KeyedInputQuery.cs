/*
 * Keeps one InputQuery per key, creates it on first use and reuses it afterwards, and forwards
 * each call to that key's query. Keys pass through KeyStructure before lookup, so distinct keys
 * that map to equal objects share one query. The dictionary is guarded by Lock. Refresh fans out
 * over every query created so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Cyvira.Core.Util;

namespace Cyvira.Core.Timing
{
    public class KeyedInputQuery<TKey, TInput, TOutput>
    {
        readonly Func<TKey, TInput, Task<TOutput>> Body;
        /// <summary>
        /// Maps a key to its dictionary key. The default boxes the key itself, so lookup uses the
        /// key type's own equality.
        /// </summary>
        readonly Func<TKey, object> KeyStructure;
        readonly Dictionary<object, InputQuery<TInput, TOutput>> Queries =
            new Dictionary<object, InputQuery<TInput, TOutput>>();

        readonly object Lock = new object();

        public KeyedInputQuery
        (
            Func<TKey, TInput, Task<TOutput>> body,
            Func<TKey, object> keyStructure = null
        )
        {
            Body = body;
            KeyStructure = keyStructure ?? ((x) => (object)x);
        }

        /// <summary>
        /// Create-if-missing runs inside the lock, so two concurrent callers with the same key get
        /// the same InputQuery rather than two. The body closure captures the key from the first
        /// call. A later key that maps to the same structure reuses that query, so Body receives
        /// the first key.
        /// </summary>
        InputQuery<TInput, TOutput> Get(TKey key) => Lock.Lock(() =>
        {
            var x = KeyStructure(key);
            if (!Queries.ContainsKey(x))
                Queries[x] = new InputQuery<TInput, TOutput>
                (
                    async (TInput input) => await Body(key, input)
                );

            return Queries[x];
        });

        public IObservable<TOutput> Results(TKey key) =>
            Get(key).Results;
        public IObservable<TOutput> ResultsWithDuplicates(TKey key) =>
            Get(key).ResultsWithDuplicates;
        public Option<TOutput> Result(TKey key) =>
            Get(key).Result;

        public async Task<TOutput> Run(TKey key, TInput input, int attempts = 3)
        {
            return await Get(key).Run(input, attempts);
        }

        public async Task<TOutput> ResultOrRun
        (
            TKey key,
            TInput input,
            int attempts = 3
        )
        {
            return await Get(key).ResultOrRun(input, attempts);
        }

        public async Task<TOutput> ResultOrRun
        (
            TKey key,
            TInput input,
            TimeSpan expiration,
            int attempts = 3
        )
        {
            return await Get(key).ResultOrRun(input, expiration, attempts);
        }

        public async Task Refresh(TInput input, int attempts = 3)
        {
            // Only the list of Refresh tasks is built under the lock, and ToList forces that to
            // happen there. The awaiting happens outside, so the lock is not held while refreshes
            // run. Keys first requested after this snapshot are not refreshed.
            await Task.WhenAll(Lock.Lock(() =>
                Queries.Values.Select(x => x.Refresh(input, attempts)).ToList()
            ));
        }
    }
}
