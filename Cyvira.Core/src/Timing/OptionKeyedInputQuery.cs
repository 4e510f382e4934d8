/*
 * Wraps KeyedInputQuery with an Option-wrapped input, so a keyed query can run with or without an
 * input value. Each method delegates directly, and an omitted input becomes
 * default(Option<TInput>). Unlike KeyedQuery, no key structure can be supplied, so keys are
 * matched by their own equality.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Cyvira.Core.Util;

namespace Cyvira.Core.Timing
{
    public class OptionKeyedInputQuery<TKey, TInput, TOutput>
    {
        readonly KeyedInputQuery<TKey, Option<TInput>, TOutput> Query;

        /// <summary>
        /// Only the body is passed on, which leaves KeyedInputQuery to use its default key mapping.
        /// </summary>
        public OptionKeyedInputQuery(
            Func<TKey, Option<TInput>, Task<TOutput>> body
        )
        {
            Query = new KeyedInputQuery<TKey, Option<TInput>, TOutput>
            (
                body
            );
        }

        public IObservable<TOutput> Results(TKey key) =>
            Query.Results(key);
        public IObservable<TOutput> ResultsWithDuplicates(TKey key) =>
            Query.ResultsWithDuplicates(key);
        public Option<TOutput> Result(TKey key) =>
            Query.Result(key);

        public async Task<TOutput> Run
        (
            TKey key,
            Option<TInput> input = default,
            int attempts = 3
        ) => await Query.Run(key, input, attempts);

        public async Task<TOutput> ResultOrRun
        (
            TKey key,
            Option<TInput> input = default,
            int attempts = 3
        )
        {
            return await Query.ResultOrRun(key, input, attempts);
        }

        /// <summary>
        /// The plain input is cast explicitly to Option&lt;TInput&gt; before being forwarded, so
        /// this overload always runs with a value present.
        /// </summary>
        public async Task<TOutput> ResultOrRun
        (
            TKey key,
            TInput input,
            TimeSpan expiration,
            int attempts = 3
        ) => await Query.ResultOrRun(key, (Option<TInput>)input, expiration, attempts);

        /// <summary>
        /// This is the expiring lookup with no input. It passes default(Option&lt;TInput&gt;) so
        /// the body sees an absent input.
        /// </summary>
        public async Task<TOutput> ResultOrRun
        (
            TKey key,
            TimeSpan expiration,
            int attempts = 3
        ) => await Query.ResultOrRun(key, default(Option<TInput>), expiration, attempts);

        /// <summary>
        /// Refresh reruns every key's query with this same input.
        /// </summary>
        public async Task Refresh
        (
            Option<TInput> input = default,
            int attempts = 3
        )
        {
            await Query.Refresh(input, attempts);
        }
    }
}
