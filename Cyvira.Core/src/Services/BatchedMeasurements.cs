/*
 * Reads device measurements in batches and caches them per asynchronous flow, keyed by device and
 * statistic, so code running inside a supplied callback can look them up without reading the
 * device again. Add groups the requests by device, reads each group in chunks, stores every
 * returned measurement and then runs the callback; TryGet answers lookups from that store and
 * converts units on request.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvira.Core.Services
{
    public static class BatchedMeasurements
    {
        /// <summary>
        /// Async-local, so values assigned inside Add reach the awaited callback and code it calls,
        /// while the caller of Add sees its own value again once Add returns.
        /// </summary>
        private static readonly AsyncLocal<ImmutableDictionary<(DeviceReference, Statistic), Measurement>> State = new AsyncLocal<ImmutableDictionary<(DeviceReference, Statistic), Measurement>>();

        public static bool HasAny
        {
            get
            {
                var state = BatchedMeasurements.State.Value;
                if (state == null)
                {
                    return false;
                }
                else
                {
                    return state.Any();
                }
            }
        }

        public static async Task<T> Add<T>(ImmutableList<(DeviceReference, MeasurementInfo)> infos, Func<Task<T>> context)
        {
            // Upper bound on the infos sent in one device read; 30 infos for one device therefore
            // need at least three reads.
            var measurementCount = 13;

            // Distinct devices are read concurrently, one task each, while the sublists of a
            // single device are read one after another.
            var allResults = await Task.WhenAll(
                infos
                    .GroupBy(x => x.Item1)
                    .Select(g => (g.Key, g.Select(
                        x => x.Item2).Split(measurementCount).ToImmutableList()))
                    .ToImmutableList()
                    .Select(
                        async x =>
                        {
                            var results = new List<(DeviceReference, Measurement)>();
                            (var deviceRef, var sublists) = x;
                            // A reference that no longer resolves adds no results instead of
                            // failing the whole batch.
                            if (!deviceRef.Resolve().HasValue(out var device))
                            {
                                return results;
                            }

                            //sublists are a list of measurement infos no longer than measurementCount
                            foreach (var sublist in sublists)
                            {
                                // An exception from a read drops only that sublist; the loop
                                // continues with the device's next sublist.
                                try
                                {
                                    // A device of any type other than these three yields nothing.
                                    if (device.Type
                                        == DeviceType.Cyvira
                                        )
                                    {
                                        var deviceMeasurements = await ((Devices.Device)device).Measurement.Read.Run(sublist, 3);
                                        foreach (var item in deviceMeasurements)
                                        {
                                            results.Add((deviceRef, item));
                                        }
                                        continue;
                                    }
                                    else if (device.Type == DeviceType.BASIS)
                                    {
                                        var deviceMeasurements = await ((BASISDevice)device).Measurement.Read.Run(sublist, 3);
                                        foreach (var item in deviceMeasurements)
                                        {
                                            results.Add((deviceRef, item));
                                        }
                                        continue;
                                    }
                                    else if (device.Type == DeviceType.CODA)
                                    {
                                        var deviceMeasurements = await ((CODADevice)device).Measurement.Read.Run(sublist, 3);
                                        foreach (var item in deviceMeasurements)
                                        {
                                            results.Add((deviceRef, item));
                                        }
                                        continue;
                                    }
                                }
                                catch
                                {
                                }
                            }
                            return results;
                        }
                    )
            );

            // Merging happens after every read has finished, so the store is assigned in this flow
            // rather than inside the concurrent tasks.
            foreach ((var deviceRef, var measurement) in allResults.SelectMany(x => x))
            {
                // A later measurement for the same device and statistic replaces an earlier one,
                // including one from a previous Add in this flow.
                BatchedMeasurements.State.Value = (BatchedMeasurements.State.Value ?? ImmutableDictionary<(DeviceReference, Statistic), Measurement>.Empty)
                    .SetItem((deviceRef, measurement.Info.Statistic), measurement);
            }

            return await context();
        }

        /// <summary>
        /// Matching ignores the unit; the requested unit only decides whether the cached value is
        /// converted before it is returned.
        /// </summary>
        public static bool TryGet(DeviceReference device, MeasurementInfo info, [MaybeNullWhen(false)] out Measurement measurement)
        {
            if (BatchedMeasurements.State.Value == null || !BatchedMeasurements.State.Value.TryGetValue((device, info.Statistic), out measurement))
            {
                measurement = null;
                return false;
            }

            try
            {
                // Conversion runs only when a unit is requested and differs from the cached one;
                // if the unit check or the conversion throws, the caller gets false and a null
                // measurement.
                if (info.Unit.HasValue(out var desiredUnit)
                    && measurement.Info.Unit.RequireValue("Cannot convert units of a unit-less measurement.") != desiredUnit)
                {
                    measurement = UnitConversions.Convert(measurement, desiredUnit);
                }
                return true;
            }
            catch
            {
                measurement = null;
                return false;
            }
        }
    }
}
