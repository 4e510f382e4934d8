/*
 * Builds the editor for an analog output action. The base IO node supplies device and channel
 * selection, limited by MAX_AO and by a filter that checks IOUtil.HasAnalog on each candidate's
 * IOType. This class adds a numeric value editor beside that selection.
 */
namespace Cyvira.WPF.Views.Nodes {

    using Cyvira.Core.Actions;
    using Cyvira.Core.IO;
    using Cyvira.Core.References;
    using Cyvira.Core.Services;
    using Cyvira.Core.Util;
    using Cyvira.Core.Values;

    using System;
    using System.Windows;

    using static Cyvira.Core.Util.ObjectUtil;
    using static Cyvira.Core.Util.Option;

    public class AnalogOutputActionNode : IOActionNode {

        private readonly ValueNode<Double> Value;

        public AnalogOutputActionNode(Int32 depth, AppManagerWPF manager, Option<AnalogOutputAction> initial) : base(depth, manager, initial.Map(x => (IODeviceAction) x), Cyvira.Core.IO.IODevice.MAX_AO, x => IOUtil.HasAnalog(x.Value.IOType)) {

            // With no initial action, the value editor starts on the ConstantNumericValue type;
            // otherwise it is filled from the existing action's value.
            this.Value = new NumericDynamicValueNode(depth + 1, manager, initial.Match(() => new TypedOption<UserValue<Double>>(typeof(Core.Values.ConstantNumericValue)), x => TypedOption.From(x.Value)));
            this.Panel.Children.Add(this.Value.Element.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
        }

        public override IODeviceAction IODeviceAction() => this.AnalogOutputAction();

        public AnalogOutputAction AnalogOutputAction() {
            var (ioDevice, index) = this.Validate();
            var ioDeviceManager = this.Manager.IODeviceManager;
            // The reference holds a resolver lambda over the IODeviceManager captured here, so
            // device lookup runs through IOActionNode.ResolveReference when the reference is
            // resolved, not now.
            return new AnalogOutputAction(new IODeviceReference(ioDevice, x => IOActionNode.ResolveReference(ioDeviceManager, x)), index, this.Value.UserValue());
        }

    }

}
