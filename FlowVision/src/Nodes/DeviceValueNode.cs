/*
 * Base for nodes whose value depends on a device. It lays out a horizontal panel with the device
 * picker first; subclasses add further controls to Panel and build the final value.
 */
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Timing;
using Cyvira.Core.Values.Devices;
using Cyvira.Core.Util;
using FlowVision.Model;

namespace FlowVision.Views.Nodes
{
    public abstract class DeviceValueNode<T> : ValueNode<T>
    {
        protected readonly AppManagerFV Manager;
        protected readonly StackPanel Panel;
        protected readonly DeviceParameterValueNode Device;

        public override FrameworkElement Element => Panel;

        public DeviceValueNode(int depth, AppManagerFV manager, Option<DeviceValue<T>> initial) : base(depth)
        {
            Manager = manager;
            Panel = new StackPanel() { Orientation = Orientation.Horizontal };
            // The picker gets no filter, so it lists every device, and variables are allowed.
            Device = new DeviceParameterValueNode(depth, manager, initial.Map(x => x.Device), "Device");
            Panel.Children.Add(Device.Element);
        }
    }
}
