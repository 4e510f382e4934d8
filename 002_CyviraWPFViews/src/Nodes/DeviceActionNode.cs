using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using System;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Cyvira.WPF.Views.Nodes
{
    /// <summary>
    /// Base for steps that target one device: a horizontal row that begins with the device picker,
    /// to which subclasses can append their own controls.
    /// </summary>
    public abstract class DeviceActionNode : ActionNode
    {
        protected readonly AppManagerWPF Manager;
        public override FrameworkElement Element { get { return Panel; } }

        protected readonly StackPanel Panel;
        protected readonly DeviceParameterValueNode Device;

        public DeviceActionNode(int depth, AppManagerWPF manager, Option<DeviceAction> initial) : base(depth)
        {
            this.Manager = manager;

            this.Panel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            // The picker offers only devices that pass FilterDevices, which subclasses override to
            // narrow the list.
            this.Device = new DeviceParameterValueNode(depth, manager, initial.Map(x => x.Device), "Device", FilterDevices, true);

            Panel.Children.Add(Device.Element);
        }

        protected virtual bool FilterDevices(Device device) { return true; }
    }
    /// <summary>
    /// Device step whose action is built by the supplied factory, so one node type serves any
    /// command that needs only a device.
    /// </summary>
    public class SimpleDeviceActionNode : DeviceActionNode
    {
        private readonly Func<UserValue<DeviceReference>, UserAction> _UserAction;

        public SimpleDeviceActionNode(int depth, AppManagerWPF manager, Option<DeviceAction> initial, Func<UserValue<DeviceReference>, UserAction> userAction) : base(depth, manager, initial)
        {
            _UserAction = userAction;
        }

        public override UserAction UserAction()
        {
            return _UserAction.Invoke(Device.UserValue());
        }
    }
    public class SetpointActionNode : DeviceActionNode
    {
        private readonly Label SetpointHeader;
        private readonly ValueNode<double> Setpoint;
        private readonly ComboBox Unit;
        private readonly Signal<Option<Statistic>> SetpointStatistic;

        /// <summary>
        /// Only devices whose control type has already been read and reports a control mode are
        /// offered; devices still waiting on that read are left out.
        /// </summary>
        protected override bool FilterDevices(Device device)
        {
            return device.Control.ReadType.Result.HasValue(out ControlType controlType) && controlType.HasControl(out _);
        }

        public override UserAction UserAction()
        {
            return SetpointAction();
        }
        public SetpointAction SetpointAction()
        {
            UserValue<DeviceReference> device = Device.UserValue();
            UserValue<double> value = Setpoint.UserValue();
            // The statistic comes from a signal that may not have reported yet, so building the
            // action fails until it has.
            if (!SetpointStatistic.Value.HasValue(out Statistic statistic))
                throw new Exception("Setpoint Statistic not detected yet.");
            Option<UnitOfMeasure> unit;
            // The unit items are options themselves, so the pick can be an empty option; only a
            // missing selection is an error.
            if (Unit.SelectedValue is Option<UnitOfMeasure> option_)
                unit = option_;
            else throw new Exception("Must select Unit.");

            MeasurementInfo info = new MeasurementInfo(statistic, unit);

            return new SetpointAction(device, value, info);
        }
    }
    public class SetGasActionNode : DeviceActionNode
    {
        private readonly ComboBox Gas;

        public override UserAction UserAction()
        {
            return SetGasAction();
        }
        public SetGasAction SetGasAction()
        {
            UserValue<DeviceReference> device = Device.UserValue();
            Gas gas;
            // Fails when nothing is selected or the selected item is not a Gas.
            if (Gas.SelectedItem is Gas gas_)
                gas = gas_;
            else throw new Exception("Must select Gas.");

            return new SetGasAction(device, gas);
        }
    }
}
