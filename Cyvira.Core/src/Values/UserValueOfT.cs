/*
 * Typed user values compute their result in GetValueCore, and GetValue wraps it in a measurement
 * batch. The batch is started only at the outermost call and is built from the statistic readings
 * found in the value's tree. Leaf values report an empty child list. UserValueUtil gives many
 * kinds of user value a readable identifier by matching their runtime type. Device-based names
 * combine the device name, a parameter tag and, for statistic and STP/NTP values, a simplified
 * unit name.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

#nullable enable

namespace Cyvira.Core.Values
{
    /// <summary>
    /// A typed programming type that has a value.
    /// </summary>
    /// <typeparam name="T">Type of the value.</typeparam>
    public abstract class UserValue<T> : UserValue
    {
        /// <summary>
        /// Subclasses put the real computation here; callers should go through GetValue so that
        /// batching is applied around it.
        /// </summary>
        protected abstract Task<T> GetValueCore();

        /// <summary>
        /// Gets the value this programming type represents.
        /// </summary>
        public async Task<T> GetValue()
        {
            // Only a call made with no batch active starts one. Calls made while a batch exists,
            // such as nested child evaluations, skip straight to GetValueCore, so batches never
            // nest through this path.
            if (!BatchedMeasurements.HasAny)
            {
                // The batch list comes from every StatisticValue found by GetTreeDFS. Each device
                // is resolved, and the result is passed to BatchedMeasurements.Add together with a
                // callback that runs GetValueCore. DistinctBy on device and statistic keeps only
                // the first entry, so two nodes reading the same statistic from one device in
                // different units yield one entry with the first node's unit.
                return await BatchedMeasurements.Add<T>(
                    (await Task.WhenAll(GetTreeDFS(out _).OfType<Devices.StatisticValue>().Select(async x =>
                    {
                        // Every device lookup starts before any is awaited, and Task.WhenAll
                        // gathers them concurrently.
                        var device = await x.Device.GetValue();
                        return (Device: device, Info: new MeasurementInfo(x.Statistic, x.Unit));
                    }))).DistinctBy(x => (x.Device, x.Info.Statistic)).ToImmutableList(),
                    async () => await GetValueCore());
            }
            else
            {
                return await GetValueCore();
            }
        }
    }

    /// <summary>
    /// A programming type that has a value with no children.
    /// </summary>
    /// <typeparam name="T">Type of the value.</typeparam>
    public abstract class LeafUserValue<T> : UserValue<T>
    {
        /// <inheritdoc/>
        public override ImmutableList<UserValue> GetChildren()
        {
            // Every leaf returns the shared empty immutable list rather than allocating a new one.
            return ImmutableList<UserValue>.Empty;
        }
    }

    /// <summary>
    /// Utilities for working with <see cref="UserValue"/>s.
    /// </summary>
    public static class UserValueUtil
    {
        /// <summary>
        /// Generates a name for the specified user value.
        /// </summary>
        public static async Task<Option<string>> GenerateName(this UserValue source)
        {
            // The switch takes the first case whose type matches, so a value matching several
            // patterns gets the earliest one's name. Returned strings become a present Option, and
            // only the default case yields none.
            switch (source)
            {
                case Devices.PValue pressure:
                    {
                        return $"{DeviceName((await pressure.Device.GetValue()).Require())}_P_Value";
                    }
                case Devices.DValue device:
                    {
                        return $"{DeviceName((await device.Device.GetValue()).Require())}_D_Value";
                    }
                case Devices.IValue info:
                    {
                        return $"{DeviceName((await info.Device.GetValue()).Require())}_I_Value";
                    }
                case Devices.RegisterValue register:
                    {
                        var device = await register.Device.GetValue();
                        // Register names use the register's Location as the suffix instead of a
                        // fixed tag.
                        return $"{DeviceName(device.Require())}_Reg_{register.Location}";
                    }
                case Devices.StatisticValue stat:
                    {
                        return await StatisticValueName(stat);
                    }
                case Devices.STPTempValue stpTemp:
                    {
                        // When the value carries no unit of its own, STPValueName falls back to
                        // the unit that FeatureProperties.Units.Find returns for the category and
                        // number passed here; the NTP cases below use the same lookups.
                        return await STPValueName(stpTemp, "STP_Temp", FeatureProperties.Units.Find(Category.Temperature, 2));
                    }
                case Devices.STPPressValue stpPress:
                    {
                        return await STPValueName(stpPress, "STP_Press", FeatureProperties.Units.Find(Category.Pressure, 22));
                    }
                case Devices.NTPTempValue ntpTemp:
                    {
                        return await STPValueName(ntpTemp, "NTP_Temp", FeatureProperties.Units.Find(Category.Temperature, 2));
                    }
                case Devices.NTPPressValue ntpPress:
                    {
                        return await STPValueName(ntpPress, "NTP_Press", FeatureProperties.Units.Find(Category.Pressure, 22));
                    }
                case AnalogInputValue analogInput:
                    {
                        // The remainder by 10000 keeps only the last four decimal digits without
                        // zero padding. For example, serial 1234567 on channel 2 gives
                        // "A_In_4567_Ch2", and serial 120034 gives "A_In_34_Ch2". The other IO
                        // cases follow the same pattern.
                        return $"A_In_{analogInput.IODevice.Require().SerialNumber % 10000}_Ch{analogInput.Channel}";
                    }
                case AnalogOutputValue analogOutput:
                    {
                        return $"A_Out_{analogOutput.IODevice.Require().SerialNumber % 10000}_Ch{analogOutput.Channel}";
                    }
                case ConstantCondition co:
                    {
                        return $"{co.ConstantValue}";
                    }
                case ConstantNumericValue ct:
                    {
                        return $"{ct.ConstantValue.ToStringFull(0)}";
                    }
                case ConstantDeviceValue cd:
                    {
                        return $"{(await cd.GetValue()).Require().NameOrDefault}";
                    }
                case CustomConditionReferenceValue cu:
                    {
                        return $"{cu.CustomCondition.Require().Name}";
                    }
                case CustomNumericValueReferenceValue cuv:
                    {
                        return $"{cuv.CustomNumericValue.Require().Name}";
                    }
                case CustomConditionVariableReferenceValue cuva:
                    {
                        return $"{cuva.CustomConditionVariable.Require().Name}";
                    }
                case CustomNumericVariableReferenceValue cuvab:
                    {
                        return $"{cuvab.CustomNumericVariable.Require().Name}";
                    }
                case CustomDeviceVariableReferenceValue cuvabc:
                    {
                        return $"{cuvabc.CustomDeviceVariable.Require().Name}";
                    }
                case DateCondition d:
                    {
                        // The date is written as four-digit year, two-digit month and two-digit
                        // day, joined by underscores.
                        return $"Is_Date_{d.Date:yyyy_MM_dd}";
                    }
                case DigitalInputValue digitalInput:
                    {
                        return $"D_In_{digitalInput.IODevice.Require().SerialNumber % 10000}_Ch{digitalInput.Channel}";
                    }
                case DigitalOutputValue digitalOutput:
                    {
                        return $"D_Out_{digitalOutput.IODevice.Require().SerialNumber % 10000}_Ch{digitalOutput.Channel}";
                    }
                case NotCondition n:
                    {
                        // When the inner condition has no name, the result is just "Not_".
                        return $"Not_{(await n.InnerCondition.GenerateName()).Or(() => string.Empty)}";
                    }
                case YearValue _:
                    {
                        return "Year";
                    }
                case MonthValue _:
                    {
                        return "Month";
                    }
                case DayOfMonthValue _:
                    {
                        return "Day_of_Month";
                    }
                case DayOfWeekValue _:
                    {
                        return "Day_of_Week";
                    }
                case HourValue _:
                    {
                        return "Hour";
                    }
                case MinuteValue _:
                    {
                        return "Minute";
                    }
                case SecondValue _:
                    {
                        return "Second";
                    }
                default:
                    {
                        return Option<string>.None;
                    }
            }
        }

        private static string DeviceName(IDevice device)
        {
            return device.NameOrDefault;
        }

        private static async Task<string> UnitName(IDevice device, Statistic statistic, Option<UnitOfMeasure> unit)
        {
            // An explicit unit always wins. Otherwise the device's default unit for the statistic
            // is read, with the device cast to BASISDevice, CODADevice or Device according to its
            // Type, so the device read happens only when no unit was given.
            return SimplifyUnitName((device.Type switch
            {
                DeviceType.BASIS => unit.HasValue(out var basisUnit) ? basisUnit : await ((BASISDevice)device).Measurement.ReadDefaultUnit.Run(statistic, 3),
                DeviceType.CODA => unit.HasValue(out var codaUnit) ? codaUnit : await ((CODADevice)device).Measurement.ReadDefaultUnit.Run(statistic, 3),
                _ => unit.HasValue(out var defaultUnit) ? defaultUnit : await ((Device)device).Measurement.ReadDefaultUnit.Run(statistic, 3),
            }).Name);
        }

        private static string SimplifyUnitName(string unit)
        {
            // Superscripts become digits, "%" becomes "percent", and the other listed symbols
            // become underscores. Runs of underscores then collapse into one. For example, "m³/h"
            // becomes "m3_h", "kg / min" becomes "kg_min" and "° C" becomes "_C".
            return unit.Replace('²', '2').Replace('³', '3').Replace('/', '_').Replace('-', '_').Replace(':', '_').Replace(' ', '_').Replace('@', '_').Replace('°', '_').Replace("%", "percent").ReplaceRegex("_+", "_");
        }

        private static async Task<string> StatisticValueName(Devices.StatisticValue x)
        {
            var device = (await x.Device.GetValue()).Require();
            var deviceName = DeviceName(device);
            // Only spaces are replaced in the statistic's short name; the fuller unit
            // simplification is not applied to it.
            var statParameter = x.Statistic.ShortName.Replace(" ", "_");
            var unitName = await UnitName(device, x.Statistic, x.Unit);
            // The name is the device name, statistic and unit joined by underscores, such as
            // "Flow1_Mass_Flow_kg_min" for a device named Flow1.
            return $"{deviceName}_{statParameter}_{unitName}";
        }

        private static async Task<string> STPValueName(Devices.STPValue x, string parameter, UnitOfMeasure defaultUnit)
        {
            var device = (await x.Device.GetValue()).Require();
            // An explicit unit on the value takes precedence over the supplied default, and either
            // one goes through the same unit-name simplification.
            var parameterUnit = SimplifyUnitName((x.Unit.HasValue(out var unit) ? unit : defaultUnit).Name);
            return $"{DeviceName(device)}_{parameter}_{parameterUnit}";
        }
    }
}
