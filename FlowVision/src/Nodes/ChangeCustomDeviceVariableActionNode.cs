/*
 * Builds a one-row editor for an action that sets a custom device variable: a variable picker, an
 * "=" label and a device value editor. A subscription to the manager's device variable stream
 * refills the picker on every change. ChangeCustomDeviceVariableAction reads the picker and editor
 * and builds the action, with a variable reference resolved later by ID through ResolveReference.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Actions;
using Cyvira.Core.CustomValues;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using FlowVision.Model;

namespace FlowVision.Views.Nodes {
	public class ChangeCustomDeviceVariableActionNode : ActionNode {
		private readonly StackPanel Panel;
		private readonly ComboBox Variable;
		private readonly DeviceParameterValueNode Value;
		private readonly AppManagerFV Manager;

		public override FrameworkElement Element => Panel;

		public ChangeCustomDeviceVariableActionNode(int depth, AppManagerFV manager, Option<ChangeCustomDeviceVariableAction> initial) : base(depth) {
			Manager = manager;

			Panel = new StackPanel { Orientation = Orientation.Horizontal };

			Variable = NodeManagerFV.HintComboBox("Variable");
			Variable.MinWidth = 100;
			// The value editor starts from the initial action's value when one is given and is
			// empty otherwise.
			Value = new DeviceParameterValueNode(depth, manager, initial.Map(x => x.Value), "Value", null, true);

			// Restores the initial selection only on the first emission, after the items exist, so
			// later list changes do not override the user's choice.
			var first = true;

			Manager.CustomValueManager.CustomDeviceVariablesChanges
				.ObserveOnWPF()
				.Subscribe(variables => {
					Variable.SetItemsSource(variables.Select(x => x.ID.Named(x.Value.Name)));

					if(first) {
						initial.IfSome(x => Variable.SelectedValue = x.CustomDeviceVariable.ID);
						first = false;
					}
				})
				.DisposeOnWindowClose(Element);

			Panel.Children.Add(Variable.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
			Panel.Children.Add(new Label { Content = "=", VerticalAlignment = VerticalAlignment.Bottom }.Also(x=>x.Margin = new Thickness(20, 0, 0, 5)));

			Panel.Children.Add(Value.Element.Also(x=>x.Margin = new Thickness(20, 0, 0, 0)));
		}

		public override UserAction UserAction() {
			return ChangeCustomDeviceVariableAction();
		}

		public ChangeCustomDeviceVariableAction ChangeCustomDeviceVariableAction() {
			// A missing selection (null) or a non-Guid value throws with a message naming the
			// device variable.
			var customDevice = Variable.SelectedValue switch {
				Guid guid => guid,
				_ => throw new Exception("Must select Device Variable."),
			};

			var customValueManager = Manager.CustomValueManager;
			return new ChangeCustomDeviceVariableAction(new CustomDeviceVariableReference(customDevice, id => ResolveReference(customValueManager, id)), Value.UserValue());
		}

		private static Option<CustomDeviceVariable> ResolveReference(CustomValueManager customValueManager, Guid id) {
			// Resolves against the manager's current device variables; when no variable has the ID
			// the result is an empty Option.
			return customValueManager.CustomDeviceVariables.TryFind(unique => unique.ID == id).Map(x => x.Value);
		}
	}
}
