/*
 * Lets callers pass a bare TInput or no input at all to a query keyed on Option<TInput>. Every
 * member forwards to the one wrapped InputQuery, which holds all of the state; this class only
 * adapts the argument types.
 */
using System;
using System.Threading.Tasks;
using Cyvira.Core.Util;

namespace Cyvira.Core.Timing
{
    /// <summary>
    /// InputQuery whose input may be absent: None reads, Some writes (for example Run() and
    /// Run(true)).
    /// </summary>
    public class OptionInputQuery<TInput, TOutput>
    {
        readonly InputQuery<Option<TInput>, TOutput> Query;

        public OptionInputQuery
        (
            Func<Option<TInput>, Task<TOutput>> body
        )
        {
            Query = new InputQuery<Option<TInput>, TOutput>(body);
        }

        public IObservable<TOutput> Results => Query.Results;
        public IObservable<TOutput> ResultsWithDuplicates => Query.ResultsWithDuplicates;
        public Option<TOutput> Result => Query.Result;

        /// <summary>
        /// attempts defaults to InputQuery.DefaultAttempts here and in the overloads below, so
        /// callers that omit it get the wrapped query's usual retry count.
        /// </summary>
        public async Task<TOutput> Run
        (
            Option<TInput> input = default,
            int attempts = InputQuery.DefaultAttempts
        ) => await Query.Run(input, attempts);

        public async Task<TOutput> ResultOrRun
        (
            Option<TInput> input = default,
            int attempts = InputQuery.DefaultAttempts
        ) => await Query.ResultOrRun(input, attempts);

        /// <summary>
        /// The explicit cast uses Option's conversion from TInput to wrap the plain input before
        /// forwarding with the expiration.
        /// </summary>
        public async Task<TOutput> ResultOrRun
        (
            TInput input,
            TimeSpan expiration,
            int attempts = InputQuery.DefaultAttempts
        ) => await Query.ResultOrRun((Option<TInput>)input, expiration, attempts);

        /// <summary>
        /// This overload is for calls that give only an expiration; it forwards
        /// default(Option&lt;TInput&gt;) as the input.
        /// </summary>
        public async Task<TOutput> ResultOrRun
        (
            TimeSpan expiration,
            int attempts = InputQuery.DefaultAttempts
        ) => await Query.ResultOrRun(default(Option<TInput>), expiration, attempts);

        public async Task Refresh
        (
            Option<TInput> input = default,
            int attempts = InputQuery.DefaultAttempts
        )
        {
            await Query.Refresh(input, attempts);
        }
    }
}
