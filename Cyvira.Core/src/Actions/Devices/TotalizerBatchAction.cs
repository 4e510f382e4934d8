/*
 * Sets the totalizer batch size on a device and reports the outcome as progress records. Run
 * resolves the device, awaits the batch size, emits a setting record, then branches on the
 * device's Type. BASIS checks the firmware version before writing, CODA converts the size to
 * float, and any other type gets a failure record. Exceptions from the write are caught and turned
 * into failure records, so they do not end the session with an error.
 */
using System.Collections.Immutable;
using System;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace Cyvira.Core.Actions.Devices
{

    public class SetTotalizerBatchAction : DeviceAction
    {
        public UserValue<double> Value { get; }
        public Option<UnitOfMeasure> Unit { get; }

        public SetTotalizerBatchAction(
            UserValue<DeviceReference> device,
            UserValue<double> value,
            Option<UnitOfMeasure> unit = default) : base(device)
        { 
            Value = value;
            Unit = unit;
        }

        /// <summary>
        /// Uses the unit's Name, or an empty string when no unit is given, so the tuple compares
        /// units by name.
        /// </summary>
        public override object Structure => (base.Structure, Value, Unit.HasValue(out var unit) ? unit.Name : "");

        public override ImmutableList<UserValue> GetValueChildren()
            => ImmutableList.ToImmutableList(new UserValue[] { Value });

        public override ActionSession Run(System.Threading.CancellationToken token)
            => new ActionSession(async (progress) =>
            {
                var device = (await Device.GetValue()).Require();
                var batchSize = await Value.GetValue();
                progress.OnNext(new SettingTotalizerBatchActionProgress(device, batchSize, Unit));
                switch (device.Type)
                {
                    case DeviceType.BASIS:
                        // Reads the manufacture info through ResultOrRun(3) to learn the firmware
                        // version before any write.
                        var conf = await ((BASISDevice)device).ManufactureInfo.Read.ResultOrRun(3);
                        // Firmware older than 2.7.0, such as 2.6.9, gets a failure record. The
                        // break then leaves the switch without writing.
                        if (!conf.Version.AtLeast(2, 7, 0))
                        {
                            progress.OnNext(new SetTotalizerBatchFailureActionProgress(device, "Totalizer batch not supported by firmware"));
                            break;
                        }
                        try
                        {
                            await ((BASISDevice)device).Totalizer.SetBatchSize(batchSize); 
                            progress.OnNext(new SetTotalizerBatchSuccessActionProgress(device, batchSize, Unit));
                        }
                        catch
                        {
                            progress.OnNext(new SetTotalizerBatchFailureActionProgress(device, "Batch size must be a whole non-negative integer"));
                        }
                        break;
                    case DeviceType.CODA:
                        try 
                        { 
                            // Converts the double to float first. The success record then reports
                            // the float widened back to double, so a size like 0.1 may show extra
                            // digits.
                            float codaBatchSize = Convert.ToSingle(batchSize);
                            await((CODADevice)device).Totalizer.SetBatchSize(codaBatchSize);
                            progress.OnNext(new SetTotalizerBatchSuccessActionProgress(device, codaBatchSize, Unit));
                        }
                        catch
                        { 
                            progress.OnNext(new SetTotalizerBatchFailureActionProgress(device, "Batch size must be a valid floating-point number")); 
                        }
                        break;
                    default:
                        progress.OnNext(new SetTotalizerBatchFailureActionProgress(device, "Totalizer batch not supported by firmware"));
                        break;
                }
            });
    }

    public class SettingTotalizerBatchActionProgress : DeviceActionProgress
    {
        public double BatchSize { get; }
        public Option<UnitOfMeasure> Unit { get; }

        /// <summary>
        /// With a unit, the size is followed by a space and the unit's Name; without one, nothing
        /// is appended after the number.
        /// </summary>
        public override string Message => $"Setting totalizer batch size to {BatchSize}{(Unit.HasValue(out var unit) ? " " + unit.Name : "")} on Device {Device.NameOrDefault}";

        public SettingTotalizerBatchActionProgress(IDevice device, double batchSize, Option<UnitOfMeasure> unit = default) : base(device)
        {
            BatchSize = batchSize;
            Unit = unit;
        }
    }

    public class SetTotalizerBatchFailureActionProgress : DeviceActionProgress
    {
        public string Reason { get; }

        public override string Message
            => $"Failed to set totalizer batch size on Device {Device.NameOrDefault}{(!string.IsNullOrEmpty(Reason) ? ": " + Reason : "")}";

        public SetTotalizerBatchFailureActionProgress(IDevice device, string reason = null) : base(device)
        {
            // Null is stored as an empty string, so Reason is never null.
            Reason = reason ?? "";
        }
    }

    public class SetTotalizerBatchSuccessActionProgress : DeviceActionProgress
    {
        public double BatchSize { get; }
        public Option<UnitOfMeasure> Unit { get; }
        public override string Message => $"Totalizer batch size set to {BatchSize}{(Unit.HasValue(out var unit) ? " " + unit.Name : "")} on Device {Device.NameOrDefault}";

        public SetTotalizerBatchSuccessActionProgress(IDevice device, double batchSize, Option<UnitOfMeasure> unit = default) : base(device) 
        {
            BatchSize = batchSize;
            Unit = unit;
        }
    }

}
