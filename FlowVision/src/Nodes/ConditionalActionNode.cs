/*
 * Builds the editor for an if/else step: a vertical panel holding a condition editor and two
 * labelled boxes of child step editors, one for when the condition holds and one for when it does
 * not. When an existing ConditionalAction is given, the constructor seeds both child lists from
 * it. Each box's add button asks the node manager for a new default-type child one level deeper.
 * ConditionalAction later reads the condition and walks both child lists in order to rebuild the
 * action, so each list must stay paired with the panel it was handed to the manager with.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Actions;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace FlowVision.Views.Nodes
{
	public class ConditionalActionNode : ActionNode
	{
		/// <summary>
		/// Resolved from the application resources when the type is first used; TryFindResource
		/// gives null for a missing key and the as-cast gives null for a non-brush, and with null
		/// the box borders draw no outline.
		/// </summary>
		public static readonly System.Windows.Media.Brush OutlineBrush = System.Windows.Application.Current.TryFindResource("CyviraTextD2") as System.Windows.Media.Brush;

		private readonly StackPanel Panel;
		private readonly ValueNode<bool> Condition;
		private readonly StackPanel TrueActionPanel;
		private readonly List<ActionNode> TrueActionNodes;
		private readonly StackPanel FalseActionPanel;
		private readonly List<ActionNode> FalseActionNodes;

		/// <summary>
		/// Returns a copy, so callers see the children as they were at the moment of the call and
		/// cannot change the node's own list.
		/// </summary>
		public ImmutableList<ActionNode> CurrentTrueChildren => TrueActionNodes.ToImmutableList();

		public ImmutableList<ActionNode> CurrentFalseChildren => FalseActionNodes.ToImmutableList();

		public override FrameworkElement Element => Panel;

		public override VerticalAlignment SuggestedDynamicAlignment => VerticalAlignment.Top;

		public ConditionalActionNode(int depth, FlowVision.Model.AppManagerFV manager, Option<ConditionalAction> initial) : base(depth)
		{
			Panel = new StackPanel();
			// Without an initial action, the condition starts as a constant true.
			Condition = manager.NodeManager.CreateConditionNode(initial.Match(() => new ConstantCondition(true), x => x.Condition), 0);
			TrueActionPanel = new StackPanel();
			TrueActionNodes = new List<ActionNode>();
			FalseActionPanel = new StackPanel();
			FalseActionNodes = new List<ActionNode>();
			// Each stored child action is turned back into option form with From and built at
			// depth + 1, with an empty index option.
			if(initial.HasValue(out ConditionalAction action))
			{
				foreach(UserAction trueAction in action.TrueActions)
				{
					manager.NodeManager.AddActionNode(depth + 1, TrueActionNodes, TrueActionPanel, trueAction.From(), default(Option<int>));
				}
				foreach(UserAction falseAction in action.FalseActions)
				{
					manager.NodeManager.AddActionNode(depth + 1, FalseActionNodes, FalseActionPanel, falseAction.From(), default(Option<int>));
				}
			}
			// A fixed blank element 45 units high sits above the condition editor.
			Panel.Children.Add(new FrameworkElement { Height = 45 });
			Panel.Children.Add(
				Condition.Element.Also(
					x =>
					{
						// The negative left margin shifts the condition editor 125 units left of
						// the panel's edge, and both action boxes use the same offset so the three
						// rows line up.
						x.Margin = new Thickness(-125, 10, 0, 0);
						x.HorizontalAlignment = HorizontalAlignment.Stretch;
					})
			);
			Panel.Children.Add(
				AddActionPanel(TrueActionNodes, TrueActionPanel, "If True:")
					.Also(
						x =>
						{
							x.Margin = new Thickness(-125, 10, 0, 0);
						}));
			Panel.Children.Add(
				AddActionPanel(FalseActionNodes, FalseActionPanel, "If False:")
					.Also(
						x =>
						{
							x.Margin = new Thickness(-125, 10, 0, 0);
						}));
			// This is a local function, usable above its declaration, that captures manager and
			// depth. Each call makes its own add button bound to the list and panel it is given,
			// so the true and false boxes never share children.
			Panel AddActionPanel(List<ActionNode> children, StackPanel pan, string header)
			{
				Button addButton = NodeManagerFV.IconButton(MaterialDesignThemes.Wpf.PackIconKind.AddBoxOutline, 35, 40);
				addButton.HorizontalAlignment = HorizontalAlignment.Left;
				Border border = new Border { Background = manager.NodeManager.DepthBackground(depth), BorderBrush = OutlineBrush, BorderThickness = new Thickness(1) };
				border.Child = new StackPanel
				{
					Margin = new Thickness(10, 0, 10, 10),
				}.Also(
					panel =>
					{
						panel.Children.Add(pan);
						panel.Children.Add(addButton.Also(x => x.Margin = new Thickness(0, 10, 0, 0)));
					});
				addButton.Click += (sender, e) =>
				{
					// New children start as the manager's DefaultActionType and sit one level
					// deeper than this node.
					manager.NodeManager.AddActionNode(depth + 1, children, pan, new TypedOption<UserAction>(manager.NodeManager.DefaultActionType), default(Option<int>));
				};
				// The header label is docked left at 85 units wide. As the last child with
				// LastChildFill set, the bordered box fills the remaining width.
				DockPanel dockPanel = new DockPanel { LastChildFill = true };
				dockPanel.Children.Add(
					new Label { Content = header, Width = 85, VerticalAlignment = VerticalAlignment.Top }
						.Also(
							x =>
							{
								DockPanel.SetDock(x, Dock.Left);
							})
				);
				dockPanel.Children.Add(
					border.Also(
						x =>
						{
							x.Margin = new Thickness(20, 0, 0, 0);
						})
				);
				return dockPanel;
			}
		}

		public override UserAction UserAction()
		{
			return ConditionalAction();
		}

		/// <summary>
		/// Builds a fresh action on every call from the current editors. The children's UserAction
		/// calls run in list order, and an exception from the condition or from any child passes
		/// straight out.
		/// </summary>
		public ConditionalAction ConditionalAction()
		{
			return new ConditionalAction(
				Condition.UserValue(),
				TrueActionNodes.Select(x => x.UserAction()).ToImmutableList(),
				FalseActionNodes.Select(x => x.UserAction()).ToImmutableList()
			);
		}
	}
}
