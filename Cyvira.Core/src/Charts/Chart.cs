using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using Cyvira.Core.Timing;

namespace Cyvira.Core.Charts
{
    /// <summary>
    /// A named set of series; changes to the list or to any series in it count as chart changes.
    /// </summary>
    public class Chart : IChange
    {
        private readonly Signal<string> _Name;
        private readonly Signal<ImmutableList<ChartSeries>> _Series;

        public Changes Changes => new Changes()
            .With(NameChanges)
            .With(SeriesChanges)
            .With(SeriesChanges.Select(xs => xs.Select(x => x.Changes.All()).Merge()).Switch());

        public string Name { get => _Name.Value; set => _Name.Value = value; }
        public IObservable<string> NameChanges => _Name.Values;

        public ImmutableList<ChartSeries> Series { get => _Series.Value; set => _Series.Value = value; }
        public IObservable<ImmutableList<ChartSeries>> SeriesChanges => _Series.Values;

        public Chart(string name, ImmutableList<ChartSeries> series)
        {
            _Name = name.Signal();
            _Series = series.Signal();
        }
    }
}
