/*
 * Specialises the IO action row for digital outputs by appending a boolean value editor after the
 * base row's "Value:" label, and builds a DigitalOutputAction from it. The base node limits
 * channels to 1 through MAX_DO and lists only devices whose IO type has digital support.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.IO;
using Cyvira.Core.Services;
using Cyvira.Core.References;
using Cyvira.WPF.Util;
using System;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace Cyvira.WPF.Views.Nodes
{
    public class DigitalOutputActionNode : IOActionNode
    {
        private readonly ValueNode<bool> Value;

        public DigitalOutputActionNode
        (
            int depth,
            AppManagerWPF manager,
            Core.Util.Option<DigitalOutputAction> initial
        ) : base(depth, manager, Core.Util.Option.Map(initial, x => x as IODeviceAction), Cyvira.Core.IO.IODevice.MAX_DO, x => x.Value.IOType.HasDigital())
        {
            // With no initial action the editor starts as a ConstantCondition; otherwise it opens
            // on the initial action's value.
            this.Value = new ConditionDynamicValueNode(1, manager, Core.Util.Option.Match(initial,
                () => new TypedOption<UserValue<bool>>(typeof(ConstantCondition)),
                x => TypedOption.From(x.Value)));

            this.Panel.Children.Add(this.Value.Element.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
        }

        public override IODeviceAction IODeviceAction()
        {
            return this.DigitalOutputAction();
        }

        /// <summary>
        /// Validate throws when the device or channel is unselected; the device reference looks the
        /// device up in IODeviceManager by ID whenever it is resolved.
        /// </summary>
        public DigitalOutputAction DigitalOutputAction()
        {
            (Guid DeviceID, int Channel) = this.Validate();

            var ioDeviceManager = this.Manager.IODeviceManager;
            return new DigitalOutputAction(
                new IODeviceReference(DeviceID, x => ResolveReference(ioDeviceManager, x)),
                Channel,
                this.Value.UserValue()
            );
        }
    }
}
