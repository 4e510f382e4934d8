/*
 * Builds an editor for an action that sets a custom condition variable to a boolean condition. The
 * constructor stacks a variable picker row above a condition editor and subscribes to the
 * manager's stream of condition variables to refill the picker whenever the list changes.
 * ChangeCustomConditionVariableAction later reads both controls and builds the action, whose
 * variable reference is looked up by ID through ResolveReference.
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
	public class ChangeCustomConditionVariableActionNode : ActionNode {
		private readonly StackPanel Panel;
		private readonly StackPanel VariablePanel;
		private readonly ComboBox Variable;
		private readonly ValueNode<bool> Value;
		private readonly AppManagerFV Manager;

		public override FrameworkElement Element => Panel;

		public override VerticalAlignment SuggestedDynamicAlignment => VerticalAlignment.Top;

		public ChangeCustomConditionVariableActionNode(int depth, AppManagerFV manager, Option<ChangeCustomConditionVariableAction> initial) : base(depth) {
			Manager = manager;

			Panel = new StackPanel();

			VariablePanel = new StackPanel {
				Orientation = Orientation.Horizontal
			};

			Variable = NodeManagerFV.HintComboBox("Variable");
			Variable.MinWidth = 100;
			// With no initial action the condition editor starts from a constant false; otherwise
			// it edits the existing action's value.
			Value = manager.NodeManager.CreateConditionNode(initial.Match(() => new ConstantCondition(false), x => x.Value), 0);

			// The initial selection is applied only on the first list emission, once items exist
			// for the ID to match, so later refreshes keep whatever the user picked.
			var first = true;

			Manager.CustomValueManager.CustomConditionVariablesChanges
				.ObserveOnWPF()
				.Subscribe(variables => {
					Variable.SetItemsSource(variables.Select(x => x.ID.Named(x.Value.Name)));

					if(first) {
						initial.IfSome(x => Variable.SelectedValue = x.CustomConditionVariable.ID);
						first = false;
					}
				})
				.DisposeOnWindowClose(Element);

			VariablePanel.Children.Add(Variable.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
			VariablePanel.Children.Add(new Label { Content = "=", VerticalAlignment = VerticalAlignment.Bottom }.Also(x=>x.Margin = new Thickness(20, 0, 0, 5)));

			Panel.Children.Add(VariablePanel);
			// The condition editor sits in a second row under the variable row; the -125 left
			// margin pulls it left past the panel's own edge.
			Panel.Children.Add(Value.Element.Also(x=>x.Margin = new Thickness(-125, 10, 0, 0)));
		}

		public override UserAction UserAction() {
			return ChangeCustomConditionVariableAction();
		}

		public ChangeCustomConditionVariableAction ChangeCustomConditionVariableAction() {
			// Only a Guid is accepted; with nothing selected (null) or any other value the method
			// throws instead of building an action.
			var customCondition = Variable.SelectedValue switch {
				Guid guid => guid,
				_ => throw new Exception("Must select Condition Variable."),
			};

			var customValueManager = Manager.CustomValueManager;
			// The reference keeps only the Guid plus a lookup against the captured manager, so the
			// variable is found, or not, when the reference is resolved rather than now.
			return new ChangeCustomConditionVariableAction(new CustomConditionVariableReference(customCondition, id => ResolveReference(customValueManager, id)), Value.UserValue());
		}

		private static Option<CustomConditionVariable> ResolveReference(CustomValueManager customValueManager, Guid id) {
			return customValueManager.CustomConditionVariables.TryFind(unique => unique.ID == id).Map(x => x.Value);
		}
	}
}
