using Cyvira.Core.Values;
using Cyvira.Core.Values.Devices;
using Cyvira.Core.Util;
using Cyvira.WPF.Views.Nodes;
using FlowVision.Model;

namespace FlowVision.Views.Nodes {

    /// <summary>
    /// Device selected gas name value node implementation.
    /// </summary>
    public class SelectedGasValueNode :

            DeviceValueNode<string> {

        /// <summary>
        /// USER API.
        /// Constructor.
        /// </summary>
        /// <param name="depth">depth of this node</param>
        /// <param name="manager">associated node manager</param>
        /// <param name="initial">initial value</param>
        public SelectedGasValueNode(int depth, AppManagerFV manager,
                Option<SelectedGasValue> initial) :

                base(depth, manager,
                    initial.Map<DeviceValue<string>>(x => x)) {}

        /// <summary>
        /// USER API.
        /// Method to get this node's UserValue.
        /// </summary>
        /// <returns>UserValue produced by this node</returns>
        public override UserValue<string> UserValue() {
            // Returns the result of SelectedGasValue, which depends only on the device input.
            return SelectedGasValue();
        }

        /// <summary>
        /// USER API.
        /// Method to get this node's SelectedGasValue.
        /// </summary>
        /// <returns>SelectedGasValue produced by this node</returns>
        public SelectedGasValue SelectedGasValue() {
            // The device is the only input, so any failure here comes from the device input and
            // nothing else is checked.
            return new SelectedGasValue(Device.UserValue());
        }
    }
}
