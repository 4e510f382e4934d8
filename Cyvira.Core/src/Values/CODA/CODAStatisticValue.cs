/*
 * Reads one statistic from a CODA device as a double, optionally in a chosen unit, by requesting a
 * single measurement from the device.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace Cyvira.Core.Values.CODA
{
    public class CODAStatisticValue : CODADeviceValue<double>
    {
        public Statistic Statistic { get; }

        public Option<UnitOfMeasure> Unit { get; }

        /// <summary>
        /// Statistic and Unit join the device in Structure, so the same statistic requested in
        /// another unit counts as a different value.
        /// </summary>
        public override object Structure => (base.Structure, Statistic, Unit);

        public CODAStatisticValue(UserValue<CODADeviceReference> device, Statistic statistic, Option<UnitOfMeasure> unit) : base(device)
        {
            Statistic = statistic;
            Unit = unit;
        }

        protected override async Task<double> GetValueCore()
        {
            var deviceRef = await Device.GetValue();
            var device = deviceRef.Require();
            // Requests a one-item measurement list and takes element 0; this fails with a message
            // if the reading isn't numeric or if its value is absent.
            return Option.RequireValue(Option.RequireValue(MeasurementUtil.ToReading((await device.Measurement.Read.Run(new[] { new MeasurementInfo(Statistic, Unit) }.ToImmutableList(), 3))[0]), "Statistic (" + Statistic.Name + ") did not have a numeric value.").Value, "Reading value was missing.");
        }
    }
}
