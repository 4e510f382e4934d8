/*
 * Provides device-based value nodes. One node passes the chosen device to a supplied function, and
 * the other also picks a numeric statistic and a unit. In the statistic node, the unit list is
 * rebuilt from the chosen statistic's category each time the statistic changes. Its UserValue
 * combines device, statistic and unit, and throws if any of them is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Data;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.Core.Values.Devices;
using Cyvira.WPF.Util;
using References = Cyvira.Core.References;

namespace Cyvira.WPF.Views.Nodes
{
    public class SimpleDeviceValueNode<T> : DeviceValueNode<T>
    {
        private readonly Func<UserValue<References.DeviceReference>, UserValue<T>> _UserValue;

        public SimpleDeviceValueNode(
            int depth,
            AppManagerWPF manager,
            Option<DeviceValue<T>> initial,
            Func<UserValue<References.DeviceReference>, UserValue<T>> userValue) : base(depth, manager, initial)
        {
            _UserValue = userValue;
        }

        /// <summary>
        /// Device.UserValue throws when no device is chosen, so the function only ever receives a
        /// real selection.
        /// </summary>
        public override UserValue<T> UserValue() => _UserValue(Device.UserValue());
    }

    public class StatisticValueNode : DeviceValueNode<double>
    {
        private readonly ComboBox Statistic;
        private readonly ComboBox Unit;

        private readonly Core.Timing.Signal<Option<Statistic>> SelectedStatistic;

        /// <summary>
        /// The initial statistic value is passed to the base as a DeviceValue&lt;double&gt; so the
        /// device picker can be seeded.
        /// </summary>
        public StatisticValueNode(int depth, AppManagerWPF manager, Option<StatisticValue> initial) : base(depth, manager, initial.Map(x => (DeviceValue<double>)x))
        {
            SelectedStatistic = Core.Timing.SignalUtil.Signal(Option<Statistic>.None);
            Statistic = NodeManager.HintComboBox("Value");
            Statistic.MinWidth = 150;
            Statistic.DisplayMemberPath = nameof(Core.Data.Statistic.Name);
            // Only numeric statistics are offered, since the node yields a double.
            Statistic.ItemsSource = FeatureProperties.Statistics.Table.Where(FeatureProperties.Statistics.IsNumeric).ToList();
            Unit = NodeManager.HintComboBox("Unit");
            Unit.MinWidth = 150;

            // The unit list follows the chosen statistic's category.
            Statistic.SelectionChanged += (sender, e) =>
            {
                SelectedStatistic.Value = Option.FromNullable(Statistic.SelectedItem as Statistic);
                Unit.SetItemsSource(UnitItems(SelectedStatistic.Value));
            };
            // Setting Statistic first fires the handler above, which fills the unit list, so the
            // unit value can then match an item.
            initial.IfSome(x =>
            {
                Statistic.SelectedItem = x.Statistic;
                Unit.SelectedValue = x.Unit;
            });

            Panel.Children.Add(Statistic.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
            Panel.Children.Add(Unit.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
        }

        /// <summary>
        /// "Default" (no unit) followed by the units of the statistic's category.
        /// </summary>
        public static IEnumerable<Named<Option<UnitOfMeasure>>> UnitItems(Option<Statistic> statistic)
        {
            // For example, no statistic yields only "Default". A statistic whose category has
            // units A and B yields "Default", A, B, where "Default" carries None.
            return statistic.Match(() => Enumerable.Empty<UnitOfMeasure>(), x => FeatureProperties.Units.Available(x.Category))
                .Select(x => ObjectUtil.Named(Option.Some(x), x.Name))
                .Prepend(ObjectUtil.Named(Option<UnitOfMeasure>.None, "Default"));
        }

        public override UserValue<double> UserValue() => StatisticValue();
        
        public StatisticValue StatisticValue()
        {
            // The device is read first, so a missing device is reported before a missing Value.
            var device = Device.UserValue();

            Statistic statistic;

            if (Statistic.SelectedItem is Statistic selectedStatistic)
            {
                statistic = selectedStatistic;
            }
            else
            {
                throw new Exception("Must select Value.");
            }

            Option<UnitOfMeasure> unit;

            // "Default" is a selected None option, so it passes here. Only an empty selection
            // throws.
            if (Unit.SelectedValue is Option<UnitOfMeasure> selectedUnit)
            {
                unit = selectedUnit;
            }
            else
            {
                throw new Exception("Must select Unit.");
            }

            return new StatisticValue(device, statistic, unit);
        }
    }
}
