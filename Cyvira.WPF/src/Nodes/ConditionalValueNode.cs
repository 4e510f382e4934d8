/*
 * Edits a numeric value that chooses between two numbers using a boolean condition. The
 * constructor builds one condition editor and two nested numeric editors, seeds them from an
 * existing ConditionalValue or from defaults, and stacks them vertically under a fixed-height
 * spacer. ConditionalValue reads all three child editors when it is called, so it reflects every
 * edit made since construction.
 */
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Services;
using static Cyvira.Core.Util.ObjectUtil;

namespace Cyvira.WPF.Views.Nodes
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
        /// With no initial value, the condition defaults to constant true, the true branch to 0 and
        /// the false branch to 1, so a fresh node evaluates to 0 until the user edits it. Both
        /// branch editors are created one level deeper than this node.
        /// </summary>
        public ConditionalValueNode(int depth, AppManagerWPF manager, Option<ConditionalValue> initial)
            : base(depth)
        {
            Panel = new StackPanel();
            Condition = manager.NodeManager.CreateConditionNode(
                initial.Match(() => new ConstantCondition(true), x => x.Condition),
                0
            );
            TrueValue = new NumericDynamicValueNode(depth + 1, manager,
                initial.Match(() => TypedOption.From(new ConstantNumericValue(0) as UserValue<double>), x => TypedOption.From(x.TrueValue))
            );
            FalseValue = new NumericDynamicValueNode(depth + 1, manager,
                initial.Match(() => TypedOption.From(new ConstantNumericValue(1) as UserValue<double>), x => TypedOption.From(x.FalseValue))
            );

            var conditionTrueValuePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Label{Content = "When True:", Width = 85, VerticalAlignment = VerticalAlignment.Center}
                        .Also(x => x.Margin = new Thickness(0, 0, 0, 5)),
                    TrueValue.Element.Also(x => x.Margin = new Thickness(20, 0, 0, 0)),
                }
            };
            var conditionFalseValuePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Label{Content = "When False:", Width = 85, VerticalAlignment = VerticalAlignment.Center}
                        .Also(x => x.Margin = new Thickness(0, 0, 0, 5)),
                    FalseValue.Element.Also(x => x.Margin = new Thickness(20, 0, 0, 0)),
                }
            };

            // An empty element reserves 45 units of height as the first child, so the condition
            // row and both branch rows start below it.
            Panel.Children.Add(new FrameworkElement().Also(x => x.Height = 45));
            Panel.Children.Add(Condition.Element.Also(x => x.Margin = new Thickness(-125, 10, 0, 0)));
            Panel.Children.Add(conditionTrueValuePanel.Also(x => x.Margin = new Thickness(-125, 10, 0, 0)));
            Panel.Children.Add(conditionFalseValuePanel.Also(x => x.Margin = new Thickness(-125, 10, 0, 0)));
        }

        public override UserValue<double> UserValue() => ConditionalValue();

        /// <summary>
        /// Builds a new ConditionalValue on every call from the children's current values. Any
        /// exception a child raises while producing its value passes straight through.
        /// </summary>
        public ConditionalValue ConditionalValue() => new ConditionalValue(
            condition: Condition.UserValue(),
            trueValue: TrueValue.UserValue(),
            falseValue: FalseValue.UserValue()
        );
    }
}
