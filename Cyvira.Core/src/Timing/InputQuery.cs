/*
 * Holds a default retry count and a generic query that caches one result together with the input
 * and time that produced it, and publishes stored results as observables. Run always executes the
 * body, ResultOrRun may reuse the cache, and Refresh runs and discards the value.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Cyvira.Core.Util;

namespace Cyvira.Core.Timing
{
    public static class InputQuery
    {
        /// <summary>
        /// The default number of attempts passed to ExceptionUtil.Retry by Run, both ResultOrRun
        /// overloads and Refresh.
        /// </summary>
        public const int DefaultAttempts = 3;
    }

    /// <summary>
    /// Runs an asynchronous body with retries and keeps its last result. ResultOrRun reuses that
    /// result only when it came from an equal input (compared structurally) and, with an
    /// expiration, is young enough; a failed run leaves the cache as it was.
    /// </summary>
    public class InputQuery<TInput, TOutput>
    {
        readonly Func<TInput, Task<TOutput>> Body;
        readonly Signal<Option<TOutput>> _Result = Option<TOutput>.None.Signal();
        /// <summary>
        /// Guards CachedInput, CachedTime and _Result together, so a reader never pairs one run's
        /// input with another run's value or time.
        /// </summary>
        readonly object Lock = new object();
        TInput CachedInput;
        DateTime CachedTime;

        public IObservable<TOutput> Results => ResultsWithDuplicates.DistinctUntilChangedStructural();
        public IObservable<TOutput> ResultsWithDuplicates => _Result.ValuesWithDuplicates.Somes();
        public Option<TOutput> Result => _Result.Value;

        public InputQuery
        (
            Func<TInput, Task<TOutput>> body
        )
        {
            Body = body;
        }

        public async Task<TOutput> Run(TInput input, int attempts = InputQuery.DefaultAttempts)
        {
            // Retry runs outside the lock, so concurrent runs can overlap, and whichever finishes
            // last overwrites the cache.
            var result = await ExceptionUtil.Retry(attempts, () => Body(input));
            lock (Lock)
            {
                CachedInput = input;
                CachedTime = DateTime.UtcNow;
                // A null result is stored as None, which clears any earlier cached value, yet the
                // caller still receives the null.
                _Result.Value = result == null ? Option<TOutput>.None : result;
            }
            return result;
        }

        /// <summary>
        /// With TimeSpan.MaxValue, age never expires a cached result, so only input equality
        /// decides.
        /// </summary>
        public async Task<TOutput> ResultOrRun(TInput input, int attempts = InputQuery.DefaultAttempts) =>
            await ResultOrRun(input, TimeSpan.MaxValue, attempts);

        public async Task<TOutput> ResultOrRun
        (
            TInput input,
            TimeSpan expiration,
            int attempts = InputQuery.DefaultAttempts
        )
        {
            lock (Lock)
            {
                // Example: with a 5 s expiration, a value stored 3 s ago for an equal input is
                // returned; one stored 6 s ago, or any unequal input, leads to Run.
                if (_Result.Value.HasValue(out var cached) &&
                    EqualityUtil.StructuralEquals(CachedInput, input) &&
                    DateTime.UtcNow - CachedTime < expiration)
                    return cached;
            }
            // The check and the run are not atomic, so two callers that miss the cache at the same
            // time both run Body.
            return await Run(input, attempts);
        }

        public async Task Refresh(TInput input, int attempts = InputQuery.DefaultAttempts)
        {
            await Run(input, attempts);
        }
    }
}
