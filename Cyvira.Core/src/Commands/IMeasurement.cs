/*
 * Declares the measurement command group: the mass-flow scale, default units keyed by statistic,
 * scales and readings per measurement info, available statistics, and barometer pressure keyed by
 * unit.
 */
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Cyvira.Core.Data;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;

namespace Cyvira.Core.Commands
{

    public interface IMeasurement : ICommandGroup
    {
        Task<Reading> ReadMassFlowScale(Option<UnitOfMeasure> unit = default);
        KeyedQuery<Statistic, UnitOfMeasure> ReadDefaultUnit { get; }
        Task<UnitOfMeasure> WriteReadDefaultUnit(Category category, UnitOfMeasure value);
        KeyedQuery<MeasurementInfo, Reading> ReadScale { get; }
        InputQuery<ImmutableList<MeasurementInfo>, ImmutableList<Data.Measurement>> Read { get; }
        Query<ImmutableList<Statistic>> ReadAvailable { get; }
        KeyedQuery<UnitOfMeasure, Reading> ReadBarometerPressure { get; }

        /// <summary>
        /// Takes a time span and a cancellation token, and returns a list of measurement lists
        /// rather than the single list that Read yields.
        /// </summary>
        Task<ImmutableList<ImmutableList<Data.Measurement>>> ReadRange(
            ImmutableList<MeasurementInfo> infos,
            System.TimeSpan range,
            CancellationToken token
        );
    }

}
