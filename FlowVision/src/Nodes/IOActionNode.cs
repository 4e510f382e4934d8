/*
 * Builds editor nodes for IO device output actions. A shared base lays out a device picker, a
 * channel picker and a value label in one horizontal panel, and two subclasses append a digital or
 * analog value editor after them. The device list follows the IO device manager's change stream,
 * filtered by the IO type each subclass accepts. Building an action first validates both
 * selections, then wraps the device ID in a reference that finds the device through the manager.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Actions;
using Cyvira.Core.IO;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using FlowVision.Model;

namespace FlowVision.Views.Nodes
{
    /// <summary>
    /// Subclasses add their value editor to Panel after this constructor has run, so it appears
    /// after the value label.
    /// </summary>
    public abstract class IOActionNode : ActionNode
    {
        protected readonly StackPanel Panel;

        private readonly ComboBox IODevice;
        private readonly ComboBox Channel;

        private readonly Label ValueHeader;

        protected readonly AppManagerFV Manager;

        protected IOActionNode(
            int depth,
            AppManagerFV manager,
            Option<IODeviceAction> initial,
            int numChannels,
            Func<Unique<IODevice>, bool>? filter = null
        ) : base(depth)
        {
            Manager = manager;

            Panel = new StackPanel {Orientation = Orientation.Horizontal};

            IODevice = NodeManagerFV.HintComboBox("Device");

            Channel = NodeManagerFV.HintComboBox("Channel");
            // Channels are numbered from one, so a numChannels of 4 yields 1, 2, 3, 4; digital
            // nodes pass 16 and analog nodes pass 4.
            Channel.ItemsSource = Enumerable.Range(1, numChannels).ToImmutableList();
            // When there is no initial action, channel 1 is preselected.
            Channel.SelectedItem = initial.Match(() => 1, x => x.Channel);

            ValueHeader = new Label {Content = "Value:", VerticalAlignment = VerticalAlignment.Center, FontSize = 20};

            // The saved device can only be selected once the device list has arrived, so it is
            // applied on the first emission only; later updates refresh the list without
            // overriding the user's choice.
            var first = true;
            // The subscription is disposed when the window holding Element closes.
            Manager.IODeviceManager.IODevicesChanges
                .Select(xs => xs.Where(filter))
                .ObserveOnWPF()
                .Subscribe(devices =>
                {
                    // Each item pairs a device ID with its name; Validate expects SelectedValue to
                    // be that Guid.
                    IODevice.SetItemsSource(devices.Select(x => ObjectUtil.Named(x.ID, x.Value.Name)));

                    if (!first) return;

                    initial.IfSome(x => IODevice.SelectedValue = x.IODevice.ID);
                    first = false;
                })
                .DisposeOnWindowClose(Element);

            Panel.Children.Add(IODevice);
            Panel.Children.Add(Channel.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
            Panel.Children.Add(ValueHeader.Also(x => x.Margin = new Thickness(10, 0, 0, 5)));
        }

        /// <summary>
        /// Throws with a message for the user when either combo box has no selection; otherwise
        /// returns the device ID and the channel number.
        /// </summary>
        protected (Guid, int) Validate()
        {
            if (IODevice.SelectedValue is not Guid device)
                throw new Exception("Must select IO Device.");

            if (Channel.SelectedItem is not int channel)
                throw new Exception("Must select Channel.");

            return (device, channel);
        }

        /// <summary>
        /// Searches the manager's current device list by ID and returns None when no device has
        /// that ID.
        /// </summary>
        protected static Option<IODevice> ResolveReference(IODeviceManager ioDeviceManager, Guid id) =>
            ioDeviceManager.IODevices
                .TryFind(unique => unique.ID == id)
                .Map(x => x.Value);

        public override FrameworkElement Element => Panel;

        public abstract IODeviceAction IODeviceAction();

        public override UserAction UserAction() => IODeviceAction();
    }

    /// <summary>
    /// Lists only devices whose IO type reports digital support and offers 16 channels; its value
    /// editor is a condition editor that defaults to a constant condition.
    /// </summary>
    public class DigitalOutputActionNode : IOActionNode
    {
        private readonly ValueNode<bool> Value;

        public DigitalOutputActionNode(
            int depth,
            AppManagerFV manager,
            Option<DigitalOutputAction> initial
        ) : base(depth, manager,
            initial.Map<IODeviceAction>(x => x),
            16,
            x => x.Value.IOType.HasDigital())
        {
            Value = new ConditionDynamicValueNode(
                1,
                manager,
                initial.Match(
                    () => new TypedOption<UserValue<bool>>(typeof(ConstantCondition)),
                    x => TypedOption.From<UserValue<bool>>(x.Value)
                )
            );

            Panel.Children.Add(Value.Element.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
        }

        public override IODeviceAction IODeviceAction() => DigitalOutputAction();

        public DigitalOutputAction DigitalOutputAction()
        {
            var (device, channel) = Validate();

            var ioDeviceManager = Manager.IODeviceManager;

            // The reference stores only the ID plus a resolver bound to the manager, so the device
            // is looked up through the manager instead of being held by the action.
            return new DigitalOutputAction(
                new IODeviceReference(device, id => ResolveReference(ioDeviceManager, id)),
                channel,
                Value.UserValue()
            );
        }
    }

    /// <summary>
    /// Lists only analog-capable devices and offers 4 channels; its value editor is numeric,
    /// defaults to a constant value and is nested one level deeper than this node.
    /// </summary>
    public class AnalogOutputActionNode : IOActionNode
    {
        private readonly ValueNode<double> Value;

        public AnalogOutputActionNode(
            int depth,
            AppManagerFV manager,
            Option<AnalogOutputAction> initial
        ) : base(
            depth,
            manager,
            initial.Map<IODeviceAction>(x => x),
            4,
            x => x.Value.IOType.HasAnalog()
        )
        {
            Value = new NumericDynamicValueNode(
                depth + 1,
                manager,
                initial.Match(
                    () => new TypedOption<UserValue<double>>(typeof(ConstantNumericValue)),
                    x => TypedOption.From<UserValue<double>>(x.Value)
                )
            );

            Panel.Children.Add(Value.Element.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
        }

        public override IODeviceAction IODeviceAction() => AnalogOutputAction();

        public AnalogOutputAction AnalogOutputAction()
        {
            var (device, channel) = Validate();

            var ioDeviceManager = Manager.IODeviceManager;

            return new AnalogOutputAction(
                new IODeviceReference(device, id => ResolveReference(ioDeviceManager, id)),
                channel,
                Value.UserValue()
            );
        }
    }
}
