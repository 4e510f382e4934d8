/*
 * Builds a device action node that turns a chosen device, a numeric setpoint and a unit into a
 * SetpointAction. The action's measurement info pairs the detected setpoint statistic with that
 * unit. BASIS devices are always listed. CODA and other devices are listed only when their read
 * control type provides a control.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using FlowVision.Model;
using Cyvira.Core.Timing;
using System;
using System.Windows.Controls;
using Cyvira.WPF.Util;
using System.Collections.Immutable;

namespace FlowVision.Views.Nodes
{
    public class SetpointActionNode : DeviceActionNode
    {
        private readonly Label SetpointHeader;
        private readonly ValueNode<double> Setpoint;
        private readonly ComboBox Unit;
        private readonly Signal<Option<Statistic>> SetpointStatistic;

        protected override bool FilterDevices(IDevice device)
        {
            return device.Type switch
            {
                // BASIS only displays SetpointStatistic so it is supported with no further checks
                DeviceType.BASIS =>
                    true,

                // CODA setpoint is only supported when the statistic is both set and provides a control
                DeviceType.CODA => (((CODADevice)device).Control.ReadType.Result.HasValue(out var control) &&
                    control.HasControl(out _)),

                _ => (((Device)device).Control.ReadType.Result.HasValue(out var control) &&
                    control.HasControl(out _))
            };
        }

        public override UserAction UserAction()
        {
            return SetpointAction();
        }

        public SetpointAction SetpointAction()
        {
            var device = Device.UserValue();
            var setpoint = Setpoint.UserValue();
            // Building fails until a setpoint statistic has been detected for the device. That
            // statistic then becomes part of the measurement info.
            if (!SetpointStatistic.Value.HasValue(out var setpointStatistic))
            {
                throw new Exception("Setpoint Statistic not detected yet.");
            }

            // Null or a non-Option selection throws. An Option holding None is accepted as the
            // unit.
            var unit = Unit.SelectedValue switch
            {
                Option<UnitOfMeasure> option => option,
                _ => throw new Exception("Must select Unit.")
            };

            return new SetpointAction(device,
                setpoint,
                new MeasurementInfo(setpointStatistic, unit));
        }
    }
}
