/*
 * Two editors that stack a description text box above a nested value node, one for numeric values
 * and one for conditions. Both suggest top alignment, so the nested node's content hangs from the
 * top. Each builds its action by checking the description first and then asking the nested node
 * for its value. A blank description is therefore reported before any error from the nested value.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Cyvira.WPF.Views.Nodes
{
    public class DisplayNumericValueActionNode : ActionNode
    {
        public override FrameworkElement Element { get { return Panel; } }
        public override VerticalAlignment SuggestedDynamicAlignment { get { return VerticalAlignment.Top; } }

        private readonly StackPanel Panel = new StackPanel();
        private readonly TextBox Description;
        private readonly ValueNode<double> Value;

        public DisplayNumericValueActionNode(int depth, AppManagerWPF manager, Option<DisplayNumericValueAction> initial) : base(depth)
        {
            Description = NodeManager.HintTextBox("Description");
            // The nested node sits one depth deeper; a new action starts as a constant numeric
            // value.
            Value = new NumericDynamicValueNode(depth + 1, manager, initial.Match(() => new TypedOption<UserValue<double>>(typeof(ConstantNumericValue)), x => TypedOption.From(x.Value)));

            initial.IfSome(x =>
            {
                Description.Text = x.Description;
            });

            Panel.Children.Add(Description);
            // The negative left margin pulls the nested node 125 units left of the description,
            // and the top margin separates them by 10.
            Panel.Children.Add(Value.Element.Also(x => x.Margin = new Thickness(-125, 10, 0, 0)));
        }

        public override UserAction UserAction()
        {
            return DisplayNumericValueAction();
        }
        public DisplayNumericValueAction DisplayNumericValueAction()
        {
            string description = Description.Text;
            if (string.IsNullOrWhiteSpace(description))
                throw new Exception("Must specify Description.");

            // The nested node validates its own input and may throw with its own message.
            UserValue<double> value = Value.UserValue();

            return new DisplayNumericValueAction(description, value);
        }
    }
    public class DisplayConditionValueActionNode : ActionNode
    {
        public override FrameworkElement Element { get { return Panel; } }
        public override VerticalAlignment SuggestedDynamicAlignment { get { return VerticalAlignment.Top; } }

        private readonly StackPanel Panel = new StackPanel();
        private readonly TextBox Description;
        private readonly ValueNode<bool> Value;

        public DisplayConditionValueActionNode(int depth, AppManagerWPF manager, Option<DisplayConditionValueAction> initial) : base(depth)
        {
            Description = NodeManager.HintTextBox("Description");
            // A new action defaults to a constant false condition, built through the node
            // manager's CreateConditionNode at one depth deeper.
            Value = manager.NodeManager.CreateConditionNode(initial.Match(() => new ConstantCondition(false), x => x.Value), depth + 1);

            initial.IfSome(x =>
            {
                Description.Text = x.Description;
            });

            Panel.Children.Add(Description);
            // Same offset as the numeric editor, so both kinds line up alike.
            Panel.Children.Add(Value.Element.Also(x => x.Margin = new Thickness(-125, 10, 0, 0)));
        }

        public override UserAction UserAction()
        {
            return DisplayConditionValueAction();
        }
        public DisplayConditionValueAction DisplayConditionValueAction()
        {
            string description = Description.Text;
            if (string.IsNullOrWhiteSpace(description))
                throw new Exception("Must specify Description.");

            // Any error raised inside the nested condition node propagates unchanged.
            UserValue<bool> value = Value.UserValue();

            return new DisplayConditionValueAction(description, value);
        }
    }
}
