/*
 * Editor node for a register value: it adds a Location text box to the device editor inherited
 * from DeviceValueNode<double> and combines both into a RegisterValue on request.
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
	public class RegisterValueNode : DeviceValueNode<double> {
		private readonly TextBox Location;


		public RegisterValueNode(int depth, 
			AppManagerWPF manager, Option<RegisterValue> initial) :
			base(depth, manager, initial.Map(x => (DeviceValue<double>)x)) {
			Location = NodeManager.HintTextBox("Location");
			Location.MinWidth = 100;


			// An existing value fills in its location as text; without one the box starts empty.
			initial.IfSome(x => {
				Location.Text = x.Location.ToString();
			});


			Panel.Children.Add(Location.Also(x => {
				x.Margin = new Thickness(10, 0, 0, 0);
			}));
		}


		public override UserValue<double> UserValue() {
			// Routes the generic request through RegisterValue so both entry points apply the same
			// checks.
			return RegisterValue();
		}

		public RegisterValue RegisterValue() {
			var device = Device.UserValue();
			// Throws unless the text parses as an int, so callers get an exception rather than a
			// value with no location.
			if (!StringUtil.ParseInt(Location.Text).HasValue(out int location)) throw new Exception("Location must be a valid int.");
			return new RegisterValue(device, location);
		}
	}
}
