/*
 * Reads a device's STP or NTP temperature or pressure and optionally converts it to a requested
 * unit. STPValue is the shared base holding the optional Unit, and four subclasses each pick a
 * read (ReadSTP or ReadNTP) and a field (TempC or PressATM). Each one resolves the device, reads
 * through the BASIS overload for BASIS devices or through Device otherwise, then converts from the
 * device's fixed unit when a Unit is given.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using System;
using System.Threading.Tasks;

namespace Cyvira.Core.Values.Devices
{
    public abstract class STPValue : DeviceValue<double>
    {
        public Option<UnitOfMeasure> Unit { get; }

        /// <summary>
        /// Unit is part of Structure, so the same reading requested in two different units counts
        /// as two distinct values.
        /// </summary>
        public override object Structure => (base.Structure, Unit);

        public STPValue(UserValue<DeviceReference> device, Option<UnitOfMeasure> unit) : base(device)
        {
            Unit = unit;
        }
    }
    public class STPTempValue : STPValue
    {
        public STPTempValue(UserValue<DeviceReference> device, Option<UnitOfMeasure> unit) : base(device, unit)
        {
        }

        protected override async Task<double> GetValueCore()
        {
            var deviceRef = await Device.GetValue();
            var device = deviceRef.Require();
            // Both branches pass a 250 ms span with 3 attempts; TempC is taken as Celsius, which
            // matches the source unit in the conversion below.
            var value = (device.Type == DeviceType.BASIS
                ? (await ((BASISDevice)device).STP.ReadSTP.ResultOrRun(TimeSpan.FromMilliseconds(250), attempts: 3)).TempC
                : (await ((Device)deviceRef.Require()).STP.ReadSTP.ResultOrRun(TimeSpan.FromMilliseconds(250), attempts: 3)).TempC);
            if (Unit.HasValue(out var unit))
            {
                // Converts from Celsius to the requested unit; with no Unit, the Celsius reading
                // is returned unchanged, so 21.5 stays 21.5.
                return UnitConversions.Convert(value, FeatureProperties.Units.Find(Category.Temperature, FeatureProperties.Units.Temperature.ID.Celsius), unit);
            }
            return value;
        }
    }
    public class STPPressValue : STPValue
    {
        public STPPressValue(UserValue<DeviceReference> device, Option<UnitOfMeasure> unit) : base(device, unit)
        {
        }

        protected override async Task<double> GetValueCore()
        {
            var deviceRef = await Device.GetValue();
            var device = deviceRef.Require();
            var value = (device.Type == DeviceType.BASIS
                ? (await ((BASISDevice)device).STP.ReadSTP.ResultOrRun(TimeSpan.FromMilliseconds(250), attempts: 3)).PressATM
                : (await ((Device)deviceRef.Require()).STP.ReadSTP.ResultOrRun(TimeSpan.FromMilliseconds(250), attempts: 3)).PressATM);
            if (Unit.HasValue(out var unit))
            {
                // PressATM is in atmospheres, so conversion starts from the Atmosphere unit; with
                // no Unit, a reading of 1.0 is returned as 1.0 atm.
                return UnitConversions.Convert(value, FeatureProperties.Units.Find(Category.Pressure, FeatureProperties.Units.Pressure.ID.Atmosphere), unit);
            }
            return value;
        }
    }
    public class NTPTempValue : STPValue
    {
        public NTPTempValue(UserValue<DeviceReference> device, Option<UnitOfMeasure> unit) : base(device, unit)
        {
        }

        protected override async Task<double> GetValueCore()
        {
            var deviceRef = await Device.GetValue();
            var device = deviceRef.Require();
            // Same shape as the STP temperature read, but it uses ReadNTP; the result is still
            // treated as Celsius.
            var value = (device.Type == DeviceType.BASIS
                ? (await ((BASISDevice)device).STP.ReadNTP.ResultOrRun(TimeSpan.FromMilliseconds(250), attempts: 3)).TempC
                : (await ((Device)deviceRef.Require()).STP.ReadNTP.ResultOrRun(TimeSpan.FromMilliseconds(250), attempts: 3)).TempC);
            if (Unit.HasValue(out var unit))
            {
                return UnitConversions.Convert(value, FeatureProperties.Units.Find(Category.Temperature, FeatureProperties.Units.Temperature.ID.Celsius), unit);
            }
            return value;
        }
    }
    public class NTPPressValue : STPValue
    {
        public NTPPressValue(UserValue<DeviceReference> device, Option<UnitOfMeasure> unit) : base(device, unit)
        {
        }

        protected override async Task<double> GetValueCore()
        {
            var deviceRef = await Device.GetValue();
            var device = deviceRef.Require();
            // Uses ReadNTP and PressATM, converting from atmospheres exactly as the STP pressure
            // value does.
            var value = (device.Type == DeviceType.BASIS
                ? (await ((BASISDevice)device).STP.ReadNTP.ResultOrRun(TimeSpan.FromMilliseconds(250), attempts: 3)).PressATM
                : (await ((Device)deviceRef.Require()).STP.ReadNTP.ResultOrRun(TimeSpan.FromMilliseconds(250), attempts: 3)).PressATM);
            if (Unit.HasValue(out var unit))
            {
                return UnitConversions.Convert(value, FeatureProperties.Units.Find(Category.Pressure, FeatureProperties.Units.Pressure.ID.Atmosphere), unit);
            }
            return value;
        }
    }
}
