/*
 * Applies a numeric setpoint to a BASIS device. The action keeps the setpoint as a user value and
 * lists it as its only value child. Run resolves the device, awaits the setpoint, reports it with
 * the unit from Info, and then writes the plain number to the device's control.
 */
using System.Collections.Immutable;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace Cyvira.Core.Actions.BASIS
{
    public class BASISSetpointAction : BASISDeviceAction
    {
        public UserValue<double> Value { get; }
        public MeasurementInfo Info { get; }

        public override object Structure => (base.Structure, Value, Info);

        public BASISSetpointAction(
            UserValue<BASISDeviceReference> device, 
            UserValue<double> value,
            MeasurementInfo info) : base (device)
        { 
            Value = value;
            Info = info;
        }

        /// <summary>
        /// Overrides the base's empty list so the setpoint value shows up as this action's single
        /// child value.
        /// </summary>
        public override ImmutableList<UserValue> GetValueChildren()
            => ImmutableList.ToImmutableList(new UserValue[] { Value });

        public override ActionSession Run(System.Threading.CancellationToken token)
            => new ActionSession(async (progress) =>
            {
                var device = (await Device.GetValue()).Require();
                var setpoint = await Value.GetValue();
                progress.OnNext(new BASISSetpointActionProgress(device, setpoint, Info.Unit));
                await device.Control.WriteReadSetpoint(setpoint);
            });
    }        

    public class BASISSetpointActionProgress : BASISDeviceActionProgress
    {
        public double Value { get; }
        public Option<UnitOfMeasure> Unit { get; }
        public override string Message 
            => $"Applying Setpoint of {Value.ToStringFull()} ({Unit.Match(() => "default unit", x => x.Name)}) to Device {Device.NameOrDefault}";

        public override object Structure => (base.Structure, Value, Unit);

        public BASISSetpointActionProgress(BASISDevice device, double value, Option<UnitOfMeasure> unit) : base(device)
        {
            Value = value;
            Unit = unit;
        }
    }


}
