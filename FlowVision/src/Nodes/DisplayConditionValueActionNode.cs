/*
 * Edits a step that shows a labelled true/false value: a description box above a condition editor
 * nested one level deeper. An existing action fills both fields; otherwise the condition starts as
 * a constant false. DisplayConditionValueAction reads both back into a new action.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Actions;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace FlowVision.Views.Nodes
{
	public class DisplayConditionValueActionNode : ActionNode
	{
		private readonly StackPanel Panel;
		private readonly TextBox Description;
		private readonly ValueNode<bool> Value;

		public override FrameworkElement Element => Panel;

		public override VerticalAlignment SuggestedDynamicAlignment => VerticalAlignment.Top;

		public DisplayConditionValueActionNode(int depth, FlowVision.Model.AppManagerFV manager, Option<DisplayConditionValueAction> initial) : base(depth)
		{
			Panel = new StackPanel();
			Description = NodeManagerFV.HintTextBox("Description");
			Value = manager.NodeManager.CreateConditionNode(
				initial.Match(() => new ConstantCondition(false), x => x.Value),
				depth + 1
			);
			initial.IfSome(x => Description.Text = x.Description);
			Panel.Children.Add(Description);
			Panel.Children.Add(
				Value.Element.Also(
					x =>
					{
						// Pulls the condition editor 125 units left, matching the offset the
						// conditional node uses for its nested rows.
						x.Margin = new Thickness(-125, 10, 0, 0);
					})
			);
		}

		public override UserAction UserAction()
		{
			return DisplayConditionValueAction();
		}

		public DisplayConditionValueAction DisplayConditionValueAction()
		{
			string description = Description.Text;
			// A null, empty or whitespace-only description is rejected with an exception before
			// the condition is read, so a missing description is reported ahead of any condition
			// error.
			if(string.IsNullOrWhiteSpace(description))
			{
				throw new Exception("Must specify Description.");
			}

			return new DisplayConditionValueAction(
				description,
				Value.UserValue()
			);
		}
	}
}
