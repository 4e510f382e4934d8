/*
 * Builds an editor for a numeric value that chooses between two numeric sub-values according to a
 * boolean condition, and turns the editor's state back into a ConditionalValue. The constructor
 * gets a condition node from the node manager and builds two nested numeric nodes one depth level
 * deeper, seeding each from the initial value when there is one. It stacks all three vertically
 * under a spacer. ConditionalValue reads the three child nodes when it is called, so the result
 * reflects edits made since construction.
 */
using FlowVision.Model;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Windows.Controls;
using System.Windows;

namespace FlowVision.Views.Nodes
{
    public class ConditionalValueNode : ValueNode<double>
    {
        private readonly StackPanel Panel;
        private readonly ValueNode<bool> Condition;
        private readonly ValueNode<double> TrueValue;
        private readonly ValueNode<double> FalseValue;

        public override FrameworkElement Element => Panel;

        public override VerticalAlignment SuggestedDynamicAlignment => VerticalAlignment.Top;

        /// <summary>
        /// With no initial value, the condition defaults to constant true and the branches to
        /// constant 0 (true branch) and 1 (false branch).
        /// </summary>
        public ConditionalValueNode(int depth, AppManagerFV manager, Option<ConditionalValue> initial) : base(depth)
        {
            Panel = new StackPanel();

            // The condition comes from the node manager, while both numeric branches are built
            // directly at depth + 1.
            Condition = manager.NodeManager.CreateConditionNode(
                initial.Match(
                    () => (UserValue<bool>)new ConstantCondition(true),
                    x => x.Condition),
                0);

            TrueValue = new NumericDynamicValueNode(depth + 1, manager, initial.Match(
                    () => TypedOption.From((UserValue<double>)new ConstantNumericValue(0)),
                    x => TypedOption.From(x.TrueValue)));

            FalseValue = new NumericDynamicValueNode(depth + 1, manager, initial.Match(
                    () => TypedOption.From((UserValue<double>)new ConstantNumericValue(1)),
                    x => TypedOption.From(x.FalseValue)));

            var truePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            // The fixed 85-unit label width keeps the true and false editors starting at the same
            // horizontal position, and the 20-unit margin separates each editor from its label.
            truePanel.Children.Add(new Label { Content = "When True:", Width = 85, VerticalAlignment = VerticalAlignment.Bottom }.Also(x => x.Margin = new Thickness(0, 0, 0, 5)));
            truePanel.Children.Add(TrueValue.Element.Also(x => x.Margin = new Thickness(20, 0, 0, 0)));

            var falsePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            falsePanel.Children.Add(new Label { Content = "When False:", Width = 85, VerticalAlignment = VerticalAlignment.Bottom }.Also(x => x.Margin = new Thickness(0, 0, 0, 5)));
            falsePanel.Children.Add(FalseValue.Element.Also(x => x.Margin = new Thickness(20, 0, 0, 0)));

            // An empty 45-unit-high element reserves vertical space above the condition.
            Panel.Children.Add(new FrameworkElement { Height = 45 });
            // The same -125 left margin on the condition and both branch rows shifts all three
            // left by an equal amount, so they stay aligned with each other.
            Panel.Children.Add(Condition.Element.Also(x => x.Margin = new Thickness(-125, 10, 0, 0)));
            Panel.Children.Add(truePanel.Also(x => x.Margin = new Thickness(-125, 10, 0, 0)));
            Panel.Children.Add(falsePanel.Also(x => x.Margin = new Thickness(-125, 10, 0, 0)));
        }

        public override UserValue<double> UserValue()
        {
            return ConditionalValue();
        }

        /// <summary>
        /// Each child's UserValue is read at call time, and an exception thrown by any child passes
        /// through unchanged.
        /// </summary>
        public ConditionalValue ConditionalValue()
        {
            return new ConditionalValue(Condition.UserValue(), TrueValue.UserValue(), FalseValue.UserValue());
        }
    }
}
