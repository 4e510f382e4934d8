using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.Core.Values.Devices;
using FlowVision.Model;

using System;

using System.Windows;
using System.Windows.Controls;

namespace FlowVision.Views.Nodes {

    /// <summary>
    /// Device register value node implementation.
    /// </summary>
    public class RegisterValueNode :

            DeviceValueNode<double> {

        /// <summary>
        /// Text box for location input.
        /// </summary>
        private readonly TextBox Location;

        /// <summary>
        /// USER API.
        /// Constructor.
        /// </summary>
        /// <param name="depth">depth of this node</param>
        /// <param name="manager">associated node manager</param>
        /// <param name="initial">initial value</param>
        public RegisterValueNode(int depth, AppManagerFV manager, Option<RegisterValue> initial) :
                base(depth, manager,
                    initial.Map<DeviceValue<double>>(x => x)) {
            // The location is kept as free text and only checked when a value is requested, so
            // invalid text can sit in the box until then.
            Location = NodeManagerFV.HintTextBox("Location");
            Location.MinWidth = 100;
            initial.IfSome(x => {
                // Loads the stored location as text so an existing register value opens with its
                // location shown.
                Location.Text = x.Location.ToString();
            });

            // The left margin keeps the location box apart from the controls already in the panel.
            Panel.Children.Add(Location.Also(x => {
                x.Margin = new Thickness(10, 0, 0, 0);
            }));
        }

        /// <summary>
        /// USER API.
        /// Method to get this node's UserValue.
        /// </summary>
        /// <returns>UserValue produced by this node</returns>
        public override UserValue<double> UserValue() {
            // Returns the result of RegisterValue, so a bad location surfaces here as an
            // exception.
            return RegisterValue();
        }

        /// <summary>
        /// USER API.
        /// Method to get this node's RegisterValue.
        /// </summary>
        /// <returns>RegisterValue produced by this node</returns>
        public RegisterValue RegisterValue() {
            // The device is read first, so a device input error is reported before a bad location.
            UserValue<DeviceReference> Device_ = Device.UserValue();
            // Text that does not parse as an int, including empty text, is rejected here.
            if (!StringUtil.ParseInt(Location.Text).HasValue(out int Location_)) {
                throw new Exception("Location must be a valid int.");
            }
            return new RegisterValue(Device_, Location_);
        }
    }
}
