/*
 * Builds the WPF editors that each turn user input into a UserAction. ActionNode sets the
 * contract: a depth, a visual Element, the vertical alignment a type selector beside it should
 * use, and UserAction() to read the result. DynamicActionNode pairs a type ComboBox with a child
 * node built by the node manager, swaps that child whenever the selection changes, and forwards
 * UserAction to whichever child is current. SimpleActionNode returns a fixed action and shows
 * nothing, while ChangeCustomConditionVariableActionNode combines a condition-variable picker with
 * a boolean value node.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Cyvira.WPF.Views.Nodes
{
	public abstract class ActionNode
	{
		// Properties.

		public int Depth { get; }

		/// <summary>
		/// Visual for this node; a DynamicActionNode places it in its own panel beside the type
		/// selector.
		/// </summary>
		public abstract FrameworkElement Element { get; }

		/// <summary>
		/// Alignment a DynamicActionNode gives its type ComboBox while this node is its child;
		/// bottom unless a subclass overrides it.
		/// </summary>
		public virtual VerticalAlignment SuggestedDynamicAlignment { get { return VerticalAlignment.Bottom; } }

		// Construction.

		public ActionNode(int depth) { Depth = depth; }

		// Functions.

		public abstract UserAction UserAction();
	}

	public class DynamicActionNode : ActionNode
	{
		// Fields.

		private readonly StackPanel Panel;
		private readonly ComboBox Type = new ComboBox() { VerticalAlignment = VerticalAlignment.Bottom, MinWidth = 150, Height = 50 };

		// Properties.

		public ActionNode CurrentNode { get { return Parameters; } }
		/// <summary>
		/// Some with the selected type, or none when the ComboBox holds no selection of type Type.
		/// </summary>
		public Option<Type> CurrentActionType
		{
			get
			{
				if (Type.SelectedValue is Type type) return type.Some();
				return default(Option<Type>);
			}
		}
		public override FrameworkElement Element { get { return Panel; } }

		// Variables.

		private ActionNode Parameters;

		// Construction.

		public DynamicActionNode(int depth, AppManagerWPF manager, TypedOption<UserAction> initial) : base(depth)
		{
			Panel = new StackPanel() { Orientation = Orientation.Horizontal };
			Type.SetItemsSource(manager.NodeManager.AvailableActionTypes);
			// Preselects an available entry whose type the initial action's type is assignable to,
			// so a subtype selects its base entry; with no match the ComboBox stays unselected,
			// but the child is still built from initial.
			if (manager.NodeManager.AvailableActionTypes.TryFind(x => x.Value.IsAssignableFrom(initial.Type)).HasValue(out var named)) Type.SelectedValue = named.Value;
			Parameters = manager.NodeManager.From(depth, initial);
			// Read after the child exists, because each node kind prefers its own alignment.
			Type.VerticalAlignment = Parameters.SuggestedDynamicAlignment;
			Type.SetResourceReference(Control.ForegroundProperty, "CyviraText");
			Panel.Children.Add(Type);
			Panel.Children.Add(Parameters.Element.Also(x => { x.Margin = new Thickness(10, 0, 0, 0); })); // Distance from Type (top level is handled at tab outer layer instead of UI).
			// The old child's element is removed before the replacement is built, so the panel
			// holds only Type and one child; the new child is built from the selected type alone,
			// so earlier parameter values are not carried over.
			Type.SelectionChanged += (sender, e) =>
			{
				// Update nodes.
				Panel.Children.Remove(Parameters.Element);
				Parameters = manager.NodeManager.From(depth, new TypedOption<UserAction>((Type)Type.SelectedValue));
				Panel.Children.Add(Parameters.Element.Also(x => { x.Margin = new Thickness(10, 0, 0, 0); })); // Distance from Type (top level is handled at tab outer layer instead of UI).

				// Update alignment.
				Type.VerticalAlignment = Parameters.SuggestedDynamicAlignment;
			};
		}

		// Functions.

		public override UserAction UserAction() { return Parameters.UserAction(); }
	}
	/// <summary>
	/// Action with no editable parameters; Element returns a new collapsed element on every access.
	/// </summary>
	public class SimpleActionNode : ActionNode
	{
		// Properties.

		public override FrameworkElement Element { get { return new FrameworkElement() { Visibility = Visibility.Collapsed }; } }

		// Fields.

		private readonly UserAction _UserAction;

		// Construction.

		public SimpleActionNode(int depth, UserAction action) : base(depth) { _UserAction = action; }

		// Functions.

		public override UserAction UserAction() { return _UserAction; }
	}

	/// <summary>
	/// Editor for setting a custom condition variable to a boolean value, laid out as a variable
	/// row above a value node.
	/// </summary>
	public class ChangeCustomConditionVariableActionNode : ActionNode
	{
		// Properties.

		public override FrameworkElement Element { get { return Panel; } }

		// Construction.

		public ChangeCustomConditionVariableActionNode(int depth, AppManagerWPF manager, Option<ChangeCustomConditionVariableAction> initial) : base(depth)
		{
			// Initial.

			Manager = manager;
			Panel = new StackPanel();
			VariablePanel = new StackPanel() { Orientation = Orientation.Horizontal };
			Variable = NodeManager.HintComboBox("Variable");
			Variable.MinWidth = 100;
			// The value node starts from the initial action's value, or from a constant false
			// condition when there is no initial action.
			Value = manager.NodeManager.CreateConditionNode(initial.Match(() => new ConstantCondition(false), x => x.Value), 0);

			// Events.

			var first = true;
			// Each change of the variable list refreshes the items on the WPF thread; the initial
			// selection is applied only on the first emission so later refreshes keep the user's
			// choice, and the subscription is disposed when the window holding Element closes.
			WPFUtil.DisposeOnWindowClose(manager.CustomValueManager.CustomConditionVariablesChanges.ObserveOnWPF().Subscribe(variables =>
			{
				// Variable.
				Variable.SetItemsSource(variables.Select(x => ObjectUtil.Named(x.ID, x.Value.Name)));
				if (first)
				{
					initial.IfSome(x => { Variable.SelectedValue = x.CustomConditionVariable.ID; });
					first = false;
				}
			}), Element);

			// Structure.

			VariablePanel.Children.Add(Variable.Also(x => { x.Margin = new Thickness(10, 0, 0, 0); }));
			VariablePanel.Children.Add(new Label() { Content = "=", VerticalAlignment = VerticalAlignment.Bottom }.Also(x => { x.Margin = new Thickness(20, 0, 0, 5); }));
			Panel.Children.Add(VariablePanel);
			// Negative left margin pulls the value node left so it sits under the variable row.
			Panel.Children.Add(Value.Element.Also(x => { x.Margin = new Thickness(-125, 10, 0, 0); }));
		}
		private readonly StackPanel Panel;
		private readonly StackPanel VariablePanel;
		private readonly ComboBox Variable;
		private readonly ValueNode<bool> Value;
		private readonly AppManagerWPF Manager;

		// Overrides.

		public override UserAction UserAction() { return ChangeCustomConditionVariableAction(); }
		/// <summary>
		/// Top, because this node is two rows tall and the type selector should line up with the
		/// variable row.
		/// </summary>
		public override VerticalAlignment SuggestedDynamicAlignment { get { return VerticalAlignment.Top; } }

		// Manipulation.

		public ChangeCustomConditionVariableAction ChangeCustomConditionVariableAction()
		{
			// SelectedValue holds the variable's ID; anything but a Guid means nothing was picked.
			if (!(Variable.SelectedValue is System.Guid id)) throw new Exception("Must select Condition Variable.");
			var customValueManager = Manager.CustomValueManager;
			// The reference holds the ID plus a resolver that captures the manager, so the lookup
			// happens when the reference is resolved, not here.
			return new ChangeCustomConditionVariableAction(new Core.References.CustomConditionVariableReference(id, x => ResolveReference(customValueManager, x)), Value.UserValue());
		}
		private static Option<Core.CustomValues.CustomConditionVariable> ResolveReference(Core.CustomValues.CustomValueManager customValueManager, System.Guid id)
		{
			// None when no variable with that ID exists.
			return customValueManager.CustomConditionVariables.TryFind(unique => unique.ID == id).Map(x => x.Value);
		}
	}
}
