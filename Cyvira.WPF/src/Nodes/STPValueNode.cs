/*
 * Editor node for a temperature or pressure value: it adds a unit combo box to the inherited
 * device editor and, on request, passes the chosen device and unit to a factory the caller
 * supplies.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Collections.Immutable;
using System.Reactive.Subjects;
using Cyvira.Core.Util;
using Cyvira.Core.Data;
using Cyvira.Core.References;
using Cyvira.Core.CustomValues;
using Option = Cyvira.Core.Util.Option;
using Cyvira.Core.Services;
using Cyvira.Core.Values.Devices;

using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using static System.Windows.Visibility;
using static System.Windows.VerticalAlignment;
using static System.Windows.HorizontalAlignment;
using static System.Windows.Media.Colors;
using static Cyvira.Core.Util.ObjectUtil;
using Cyvira.Core.Values;
using Cyvira.Core.IO;
using Cyvira.WPF.Util;

namespace Cyvira.WPF.Views.Nodes {
	public class STPValueNode : DeviceValueNode<double> {
		private readonly ComboBox Unit;
		private readonly Func<UserValue<DeviceReference>, Option<UnitOfMeasure>, UserValue<double>> _UserValue;


		public STPValueNode(int depth, 
			AppManagerWPF manager, Option<STPValue> initial,
			Category category, Func<UserValue<DeviceReference>, Option<UnitOfMeasure>, UserValue<double>> userValue) :
			base(depth, manager, initial.Map(x => (DeviceValue<double>)x)) {
			// Only Temperature and Pressure are accepted; any other category throws before any
			// control is built.
			if (!new[] { Category.Temperature, Category.Pressure }.Contains(category)) throw new Exception($"Unexpected category ({category}) for STP value.");

			this._UserValue = userValue;
			string tempPressUnit = category == Category.Temperature ? "°C" : "atm";

			Unit = NodeManager.HintComboBox("Unit");
			// The list is replaced just below by one that also begins with a None entry, labelled
			// with the default unit: °C for temperature, atm for pressure.
			Unit.SetItemsSource(new[] { ObjectUtil.Named(Option<UnitOfMeasure>.None, "Default") });
			Unit.SelectedValue = Option<UnitOfMeasure>.None;
			Unit.MinWidth = 150;
			Unit.SetItemsSource(
				FeatureProperties.Units.Available(category).Select(x => ObjectUtil.Named(Option.Some(x), x.Name)).Prepend(
				ObjectUtil.Named(Option<UnitOfMeasure>.None, $"Default ({tempPressUnit})")
			));


			initial.IfSome(x => {
				// The stored unit, None included, selects the matching item.
				Unit.SelectedValue = x.Unit;
			});

			Panel.Children.Add(Unit.Also(x => {
				x.Margin = new Thickness(10, 0, 0, 0);
			}));
		}


		public override UserValue<double> UserValue() {
			var device = Device.UserValue();
			// A selected None still matches the pattern and means the default unit; the exception
			// is thrown only when the selected value is not an Option<UnitOfMeasure>.
			var unit = Unit.SelectedValue is Option<UnitOfMeasure> x ? x : throw new Exception("Must select Unit.");

			return _UserValue(device, unit);
		}
	}
}
