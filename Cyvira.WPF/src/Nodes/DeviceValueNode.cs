/*
 * Serves as the base for nodes whose value depends on a device: a horizontal panel that starts
 * with a device picker seeded from the initial value's device. Subclasses append their own
 * controls to Panel and read the picker's UserValue.
 */
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values.Devices;

namespace Cyvira.WPF.Views.Nodes
{
    public abstract class DeviceValueNode<T> : ValueNode<T>
    {
        protected readonly AppManagerWPF Manager;

        protected readonly StackPanel Panel;
        protected readonly DeviceParameterValueNode Device;

        public override FrameworkElement Element => Panel;

        public DeviceValueNode(int depth,
            AppManagerWPF manager,
            Option<DeviceValue<T>> initial) : base(depth)
        {
            Manager = manager;

            Panel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            // The picker keeps its default filter and variable support, and is labelled with the
            // hint "Device".
            Device = new DeviceParameterValueNode(depth, manager, initial.Map(x => x.Device), "Device");

            Panel.Children.Add(Device.Element);
        }
    }
}
