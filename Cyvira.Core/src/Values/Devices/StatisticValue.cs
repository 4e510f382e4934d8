/*
 * Returns one statistic of a generic device as a double, optionally in a chosen unit. It first
 * looks for the measurement in BatchedMeasurements, keyed by the resolved device and a
 * MeasurementInfo built from Statistic and Unit, and reads from the device only when that lookup
 * misses.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace Cyvira.Core.Values.Devices
{
    public class StatisticValue : DeviceValue<double>
    {
        public Statistic Statistic { get; }

        public Option<UnitOfMeasure> Unit { get; }

        /// <summary>
        /// Device, Statistic and Unit together form Structure, so a change to any one of them
        /// yields a distinct value.
        /// </summary>
        public override object Structure => (base.Structure, Statistic, Unit);

        public StatisticValue(UserValue<DeviceReference> device, Statistic statistic, Option<UnitOfMeasure> unit) : base(device)
        {
            Statistic = statistic;
            Unit = unit;
        }

        protected override async Task<double> GetValueCore()
        {
            var deviceRef = await Device.GetValue();
            var device = deviceRef.Require();

            if (!BatchedMeasurements.TryGet(deviceRef, new MeasurementInfo(Statistic, Unit), out var measurement))
            {
                // Only Cyvira, BASIS and CODA are handled. For any other type the measurement is
                // left unassigned from the failed lookup.
                switch (device.Type)
                {
                    // Each device type casts to its own class, requests a one-item list and takes
                    // element 0 of the result.
                    case DeviceType.Cyvira:
                        measurement = (await ((Device)device).Measurement.Read.Run(new[] { new MeasurementInfo(Statistic, Unit) }.ToImmutableList(), 3))[0];
                        break;
                    case DeviceType.BASIS:
                        measurement = (await ((BASISDevice)device).Measurement.Read.Run(new[] { new MeasurementInfo(Statistic, Unit) }.ToImmutableList(), 3))[0];
                        break;
                    case DeviceType.CODA:
                        measurement = (await ((CODADevice)device).Measurement.Read.Run(new[] { new MeasurementInfo(Statistic, Unit) }.ToImmutableList(), 3))[0];
                        break;
                }
            }

            // Unwraps twice: the measurement must convert to a numeric reading, and that reading
            // must then carry a value; either gap fails with its own message.
            return Option.RequireValue(Option.RequireValue(MeasurementUtil.ToReading(measurement), "Statistic (" + Statistic.Name + ") did not have a numeric value.").Value, "Reading value was missing.");
        }
    }
}
