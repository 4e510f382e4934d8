/*
 * Applies a setpoint to any device kind, choosing the write by the resolved device's Type. Run
 * resolves the device, awaits the setpoint, and emits a shared SetpointActionProgress with the
 * unit from Info. Then it writes: BASIS control gets the plain number, while CODA and every other
 * device get a Reading built from Info and the value.
 */
using System;
using System.Collections.Immutable;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace Cyvira.Core.Actions.Devices
{
    public class SetpointAction : DeviceAction
    {
        public UserValue<double> Value { get; }
        public MeasurementInfo Info { get; }

        public override object Structure => (base.Structure, Value, Info);

        public SetpointAction(
            UserValue<DeviceReference> device, 
            UserValue<double> value,
            MeasurementInfo info) : base (device)
        { 
            Value = value;
            Info = info;
        }

        public override ImmutableList<UserValue> GetValueChildren()
            => ImmutableList.ToImmutableList(new UserValue[] { Value });

        public override ActionSession Run(System.Threading.CancellationToken token)
            => new ActionSession(async (progress) =>
            {
                var device = (await Device.GetValue()).Require();
                var setpoint = await Value.GetValue();

                // Each branch emits progress before its write, so the message appears even if the
                // write throws.
                if (device.Type == DeviceType.BASIS)
                {
                    progress.OnNext(new SetpointActionProgress((BASISDevice) device, setpoint, Info.Unit));
                    // BASIS control takes a plain number, narrowed to float here. A double such as
                    // 0.1 is therefore rounded to the nearest float before it is sent.
                    await ((BASISDevice)device).Control.WriteReadSetpoint((float)setpoint);
                }
                else if (device.Type == DeviceType.CODA)
                {
                    progress.OnNext(new SetpointActionProgress((CODADevice) device, setpoint, Info.Unit));
                    // Here the Reading is built from Info, unlike in the CODA-only setpoint
                    // action, so the measurement info travels with the value.
                    await ((CODADevice)device).Control.WriteReadSetpoint(new Data.Reading(Info, setpoint));
                }
                else
                {
                    progress.OnNext(new SetpointActionProgress((Device) device, setpoint, Info.Unit));
                    await ((Device)device).Control.WriteReadSetpoint(new Data.Reading(Info, setpoint));
                }

            });

    }

    public class SetpointActionProgress : DeviceActionProgress
    {
        public double Value { get; }
        public Option<UnitOfMeasure> Unit { get; }
        public override string Message 
            => $"Applying Setpoint of {Value.ToStringFull()} ({Unit.Match(() => "default unit", x => x.Name)}) to Device {Device.NameOrDefault}";

        public override object Structure => (base.Structure, Value, Unit);

        public SetpointActionProgress(IDevice device, double value, Option<UnitOfMeasure> unit) : base(device)
        {
            Value = value;
            Unit = unit;
        }
    }

}
