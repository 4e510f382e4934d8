using Cyvira.Core.Data;
using Cyvira.Core.Values;
using Cyvira.Core.Values.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using FlowVision.Model;

using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

namespace FlowVision.Views.Nodes {
    /// <summary>
    /// Device STP value node implementation.
    /// </summary>
    public class STPValueNode :

            DeviceValueNode<double> {

        /// <summary>
        /// Combo box for unit selection.
        /// </summary>
        private readonly ComboBox Unit;

        /// <summary>
        /// Method to construct a STPValue from its inputs: device and unit.
        /// </summary>
        private readonly Func<UserValue<DeviceReference>, Option<UnitOfMeasure>, UserValue<double>>
                _UserValue;

        /// <summary>
        /// USER API.
        /// Constructor.
        /// </summary>
        /// <param name="depth">depth of this node</param>
        /// <param name="manager">associated node manager</param>
        /// <param name="initial">initial value</param>
        /// <param name="category">category (PressureValue or TemperatureValue)</param>
        /// <param name="userValue">
        /// Method to construct a STPValue from its inputs: device and unit
        /// </param>
        public STPValueNode(int depth, AppManagerFV manager, Option<STPValue> initial,
                Category category, Func<UserValue<DeviceReference>, Option<UnitOfMeasure>,
                UserValue<double>> userValue) :

                base(depth, manager,
                    initial.Map<DeviceValue<double>>(x => x)) {
            // Only temperature and pressure are accepted, and any other category fails at
            // construction rather than when a value is requested.
            if (!new Category[] { Category.TEMPERATURE, Category.PRESSURE }.Contains(category)) {
                throw new Exception("Unexpected category ("
                        + $"{category}) for STP value.");
            }
            _UserValue = userValue;
            // Every category other than temperature maps to "atm", which after the check above can
            // only be pressure.
            string DefaultUnit = category switch {
                Category.TEMPERATURE => "°C",
                _ => "atm"
            };
            Unit = NodeManagerFV.HintComboBox("Unit");
            // A list holding only the None item is set first so that selecting None on the next
            // line finds a matching entry.
            Unit.SetItemsSource<Option<UnitOfMeasure>>(
                        new[] {
                            ObjectUtil.Named<Option<UnitOfMeasure>>(Option<UnitOfMeasure>.None,
                                "Default")
                        });
            // None stands for the default unit, and UserValue passes it on to the supplied
            // function unchanged.
            Unit.SelectedValue = Option<UnitOfMeasure>.None;
            Unit.MinWidth = 150;
            // The full list replaces the placeholder, with the default entry placed first and its
            // label naming the default unit, for example "Default (°C)" for temperature.
            Unit.SetItemsSource<Option<UnitOfMeasure>>(
                FeatureProperties.Units.Available(category).Select(
                        x => ObjectUtil.Named<Option<UnitOfMeasure>>(
                            Option.Some(x), x.Name)).Prepend(
                                    ObjectUtil.Named<Option<UnitOfMeasure>>(
                                        Option<UnitOfMeasure>.None,
                                        $"Default ({DefaultUnit})")));
            initial.IfSome(x => {
                // The stored unit, which may be None, replaces the default choice when editing an
                // existing value.
                Unit.SelectedValue = x.Unit;
            });

            Panel.Children.Add(Unit.Also(x => {
                x.Margin = new Thickness(10, 0, 0, 0);
            }));
        }

        /// <summary>
        /// Method to get this node's UserValue.
        /// </summary>
        /// <returns>UserValue produced by this node</returns>
        public override UserValue<double> UserValue() {
            UserValue<DeviceReference> Device_ = Device.UserValue();
            if (!(Unit.SelectedValue is Option<UnitOfMeasure> Unit_)) {
                throw new Exception("Must select Unit.");
            }
            // The value is built by the function given to the constructor, so this node never
            // decides between temperature and pressure itself.
            return _UserValue(Device_, Unit_);
        }
    }
}
