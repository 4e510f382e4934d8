using Cyvira.Core.Data;
using Cyvira.Core.References;
using Cyvira.Core.Values;
using Cyvira.Core.Values.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;
using System;

using System.Windows;
using System.Windows.Controls;

namespace FlowVision.Views.Nodes {
    /// <summary>
    /// Device statistic value node implementation.
    /// </summary>
    public class StatisticValueNode :

            DeviceValueNode<double> {

        /// <summary>
        /// Combo box for statistic selection.
        /// </summary>
        private readonly ComboBox Statistic;

        /// <summary>
        /// Combo box for unit selection.
        /// </summary>
        private readonly ComboBox Unit;

        /// <summary>
        /// Signal that fires when the selected statistic is changed.
        /// </summary>
        private readonly Signal<Option<Statistic>> SelectedStatistic;

        /// <summary>
        /// Method to get this node's UserValue.
        /// </summary>
        /// <returns>UserValue produced by this node</returns>
        public override UserValue<double> UserValue() {
            // Returns the result of StatisticValue, so any input error it raises reaches the
            // caller of UserValue unchanged.
            return StatisticValue();
        }

        /// <summary>
        /// Method to get this node's StatisticValue.
        /// </summary>
        /// <returns>StatisticValue produced by this node</returns>
        public StatisticValue StatisticValue() {
            // The device is read before the statistic and unit are checked, so a device input
            // error is reported ahead of a missing selection.
            UserValue<DeviceReference> Device_
                    = Device.UserValue();
            // SelectedItem is null when nothing is chosen, and the pattern test then fails, so the
            // node refuses to build a value without a statistic.
            if (!(Statistic.SelectedItem is Statistic Statistic_)) {
                throw new Exception("Must select Value.");
            }
            // The unit is read through SelectedValue as an Option, so an explicit None choice
            // passes this check while no selection at all is rejected.
            if (!(Unit.SelectedValue is Option<UnitOfMeasure> Unit_)) {
                throw new Exception("Must select Unit.");
            }
            return new StatisticValue(Device_, Statistic_, Unit_);
        }
    }
}
