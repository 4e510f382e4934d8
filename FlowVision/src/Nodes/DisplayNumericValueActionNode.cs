/*
 * Edits a step that shows a labelled number: a description box above a numeric value editor nested
 * one level deeper. DisplayNumericValueAction checks the description first and only then reads the
 * editor's value into a new action.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Actions;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace FlowVision.Views.Nodes
{
	public class DisplayNumericValueActionNode : ActionNode
	{
		private readonly StackPanel Panel;
		private readonly TextBox Description;
		private readonly ValueNode<double> Value;

		public override FrameworkElement Element => Panel;

		public override VerticalAlignment SuggestedDynamicAlignment => VerticalAlignment.Top;

		public DisplayNumericValueActionNode(int depth, FlowVision.Model.AppManagerFV manager, Option<DisplayNumericValueAction> initial) : base(depth)
		{
			Panel = new StackPanel();
			Description = NodeManagerFV.HintTextBox("Description");
			// With no initial action, the editor is seeded only with the ConstantNumericValue
			// type. Otherwise the stored value is turned back into a typed option with From.
			Value = new NumericDynamicValueNode(
				depth + 1,
				manager,
				initial.Match(() => new TypedOption<UserValue<double>>(typeof(ConstantNumericValue)), x => x.Value.From())
			);
			initial.IfSome(x => Description.Text = x.Description);
			Panel.Children.Add(Description);
			Panel.Children.Add(
				Value.Element.Also(
					x =>
					{
						x.Margin = new Thickness(-125, 10, 0, 0);
					})
			);
		}

		public override UserAction UserAction()
		{
			return DisplayNumericValueAction();
		}

		public DisplayNumericValueAction DisplayNumericValueAction()
		{
			string description = Description.Text;
			// Whitespace-only text counts as missing, so a description of two spaces throws just
			// as an empty box does, and Value is never read.
			if(string.IsNullOrWhiteSpace(description))
			{
				throw new Exception("Must specify Description.");
			}

			return new DisplayNumericValueAction(
				description,
				Value.UserValue()
			);
		}
	}
}
