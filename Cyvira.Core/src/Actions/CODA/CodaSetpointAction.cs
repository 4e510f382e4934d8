/*
 * Applies a numeric setpoint to a CODA device. Run resolves the device, awaits the user's
 * setpoint, and emits progress with the unit taken from Info. It then writes the value wrapped in
 * a Reading. The setpoint is the action's one value child.
 */
using System.Collections.Immutable;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace Cyvira.Core.Actions.CODA
{

    public class CODASetpointAction : CODADeviceAction
    {
        public UserValue<double> Value { get; }
        public MeasurementInfo Info { get; }

        public override object Structure => (base.Structure, Value, Info);

        public CODASetpointAction(
            UserValue<CODADeviceReference> device, 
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
                progress.OnNext(new CODASetpointActionProgress(device, setpoint, Info.Unit));
                // Unlike the BASIS setpoint, CODA control takes a Reading. Here it is built from
                // the fixed number 37 and the setpoint, not from Info.
                await device.Control.WriteReadSetpoint(new Data.Reading(37, setpoint));
            });
    }

    public class CODASetpointActionProgress : CODADeviceActionProgress
    {
        public double Value { get; }
        public Option<UnitOfMeasure> Unit { get; }
        public override string Message 
            => $"Applying Setpoint of {Value.ToStringFull()} ({Unit.Match(() => "default unit", x => x.Name)}) to Device {Device.NameOrDefault}";

        public override object Structure => (base.Structure, Value, Unit);

        public CODASetpointActionProgress(CODADevice device, double value, Option<UnitOfMeasure> unit) : base(device)
        {
            Value = value;
            Unit = unit;
        }
    }

}
