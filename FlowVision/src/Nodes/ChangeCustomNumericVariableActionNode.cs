/*
 * Builds a one-row editor for an action that sets a custom numeric variable: a variable picker, an
 * "=" label and a numeric value editor. A subscription to the manager's numeric variable stream
 * refills the picker on each change. ChangeCustomNumericVariableAction turns the selection and the
 * editor's value into the action, with the variable resolved later by ID through ResolveReference.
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
	public class ChangeCustomNumericVariableActionNode : ActionNode {
		private readonly StackPanel Panel;
		private readonly ComboBox Variable;
		private readonly ValueNode<double> Value;
		private readonly AppManagerFV Manager;

		public override FrameworkElement Element => Panel;

		public ChangeCustomNumericVariableActionNode(int depth, AppManagerFV manager, Option<ChangeCustomNumericVariableAction> initial) : base(depth) {
			Manager = manager;

			Panel = new StackPanel { Orientation = Orientation.Horizontal };

			Variable = NodeManagerFV.HintComboBox("Variable");
			Variable.MinWidth = 100;
			// The value editor is nested one depth deeper; with no initial action it is preset to
			// the constant numeric value type, otherwise to the action's current value.
			Value = new NumericDynamicValueNode(depth+1, manager, initial.Match(() => new TypedOption<UserValue<double>>(typeof(ConstantNumericValue)), x=>TypedOption.From(x.Value)));

			// The initial variable is selected only on the first list emission, when its ID can
			// match an item; later refreshes leave the selection alone.
			var first = true;

			Manager.CustomValueManager.CustomNumericVariablesChanges
				.ObserveOnWPF()
				.Subscribe(variables => {
					Variable.SetItemsSource(variables.Select(x => x.ID.Named(x.Value.Name)));

					if(first) {
						initial.IfSome(x => Variable.SelectedValue = x.CustomNumericVariable.ID);
						first = false;
					}
				})
				.DisposeOnWindowClose(Element);

			Panel.Children.Add(Variable.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
			Panel.Children.Add(new Label { Content = "=", VerticalAlignment = VerticalAlignment.Bottom }.Also(x=>x.Margin = new Thickness(20, 0, 0, 5)));

			Panel.Children.Add(Value.Element.Also(x=>x.Margin = new Thickness(20, 0, 0, 0)));
		}

		public override UserAction UserAction() {
			return ChangeCustomNumericVariableAction();
		}

		public ChangeCustomNumericVariableAction ChangeCustomNumericVariableAction() {
			// Only a Guid selection passes; null or any other value throws, so no action is built
			// without a variable.
			var customNumeric = Variable.SelectedValue switch {
				Guid guid => guid,
				_ => throw new Exception("Must select Numeric Variable."),
			};

			var customValueManager = Manager.CustomValueManager;
			return new ChangeCustomNumericVariableAction(new CustomNumericVariableReference(customNumeric, id => ResolveReference(customValueManager, id)), Value.UserValue());
		}

		/// <summary>
		/// Looks the ID up in the manager's current numeric variables, yielding an empty Option if
		/// none matches.
		/// </summary>
		private static Option<CustomNumericVariable> ResolveReference(CustomValueManager customValueManager, Guid id) {
			return customValueManager.CustomNumericVariables.TryFind(unique => unique.ID == id).Map(x => x.Value);
		}
	}
}
