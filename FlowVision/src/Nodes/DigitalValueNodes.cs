/*
 * Two IO value nodes, for digital inputs and outputs, that differ only in the concrete value they
 * build. Each gives the IOValueNode base its initial value widened to IODeviceValue<bool>, the
 * constant 16, and a filter that keeps devices whose IO type has digital support. Validate then
 * supplies the device ID and index used to build the value.
 */
namespace FlowVision.Views.Nodes {
    using Cyvira.Core.Actions;
    using Cyvira.Core.IO;
    using Cyvira.Core.References;
    using Cyvira.Core.Services;
    using Cyvira.Core.Util;
    using Cyvira.Core.Values;
    using Cyvira.WPF.Views.Nodes;
    using FlowVision.Model;

    public class DigitalInputValueNode : IOValueNode<bool> {
        public DigitalInputValueNode(int depth, AppManagerFV manager, Option<DigitalInputValue> initial) : base(
            depth,
            manager,
            initial.Map(x => (IODeviceValue<bool>) x),
            16,
            x => x.Value.IOType.HasDigital()
        ) {
        }

        public override IODeviceValue<bool> IODeviceValue() {
            return this.DigitalInputValue();
        }

        public DigitalInputValue DigitalInputValue() {
            var (id, index) = this.Validate();

            var ioDeviceManager = this.Manager.IODeviceManager;
            // The reference stores only the device ID and resolves it through a lambda over the IO
            // device manager captured here.
            return new DigitalInputValue(new IODeviceReference(id, x => ResolveReference(ioDeviceManager, x)), index);
        }
    }

    public class DigitalOutputValueNode : IOValueNode<bool> {
        public DigitalOutputValueNode(int depth, AppManagerFV manager, Option<DigitalOutputValue> initial) : base(
            depth,
            manager,
            initial.Map(x => (IODeviceValue<bool>) x),
            16,
            x => x.Value.IOType.HasDigital()
        ) {
        }

        public override IODeviceValue<bool> IODeviceValue() {
            return this.DigitalOutputValue();
        }

        public DigitalOutputValue DigitalOutputValue() {
            var (id, index) = this.Validate();

            var ioDeviceManager = this.Manager.IODeviceManager;
            // This is the same construction as the input node, except that the result is a
            // DigitalOutputValue.
            return new DigitalOutputValue(new IODeviceReference(id, x => ResolveReference(ioDeviceManager, x)), index);
        }
    }
}
