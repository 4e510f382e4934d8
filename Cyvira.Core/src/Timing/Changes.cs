/*
 * Collects observables as unit-valued change streams in an immutable list and merges them into one
 * sampled notification stream. With returns a new instance each time, so one Changes value can be
 * shared and extended without affecting anyone else holding it.
 */
using System;
using System.Collections.Immutable;
using System.Reactive;
using System.Reactive.Linq;
using Cyvira.Core.Util;

namespace Cyvira.Core.Timing
{
    public class Changes
    {
        readonly ImmutableList<IObservable<Unit>> _Changes =
            ImmutableList<IObservable<Unit>>.Empty;

        public Changes() { }

        Changes
        (
            ImmutableList<IObservable<Unit>> changes
        )
        {
            _Changes = changes;
        }

        public Changes With<T>(IObservable<T> changes)
        {
            return new Changes
            (
                _Changes.Add(changes.ToUnit())
            );
        }

        /// <summary>
        /// Sample emits at most one notification per period, 50 ms by default, and only if some
        /// source fired since the last tick, so a burst of changes collapses into one.
        /// </summary>
        public IObservable<Unit> All
        (
            TimeSpan? sample = null
        )
        {
            return
                _Changes
                .Merge()
                .Sample(sample ?? 50.Milliseconds())
                .OnTaskPool();
        }
    }
}
