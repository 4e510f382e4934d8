/*
 * Unkeyed form that wraps one InputQuery with the input fixed to Unit.Default. It exposes the
 * query's result streams and current Result, and forwards Run, ResultOrRun and Refresh. There is
 * no dictionary or lock here: all state lives in the single InputQuery.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Cyvira.Core.Util;

namespace Cyvira.Core.Timing
{
    public class Query<TOutput>
    {
        readonly InputQuery<Unit, TOutput> _Query;

        public IObservable<TOutput> Results => _Query.Results;
        public IObservable<TOutput> ResultsWithDuplicates => _Query.ResultsWithDuplicates;
        public Option<TOutput> Result => _Query.Result;

        public Query
        (
            Func<Task<TOutput>> body
        )
        {
            // The adapter discards the Unit argument and calls the parameterless body.
            _Query = new InputQuery<Unit, TOutput>
            (
                async (_) => await body()
            );
        }

        public async Task<TOutput> Run(int attempts = 3)
        {
            return await _Query.Run(Unit.Default, attempts);
        }

        public async Task<TOutput> ResultOrRun(int attempts = 3)
        {
            return await _Query.ResultOrRun(Unit.Default, attempts);
        }

        public async Task<TOutput> ResultOrRun
        (
            TimeSpan expiration,
            int attempts = 3
        )
        {
            return await _Query.ResultOrRun(Unit.Default, expiration, attempts);
        }

        public async Task Refresh(int attempts = 3)
        {
            await _Query.Refresh(Unit.Default, attempts);
        }
    }
}
