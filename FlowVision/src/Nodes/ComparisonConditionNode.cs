/*
 * Builds an editor node for a boolean comparison: a horizontal panel holding a left value editor,
 * an operator drop-down and a right value editor, read back into a comparison condition on
 * request. The generic base owns the layout and the operator list, while each subclass supplies
 * the two operand nodes and builds the concrete condition type. The numeric subclass seeds its
 * operands and operator from an optional existing condition, falling back to defaults when none is
 * given.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using FlowVision.Model;

namespace FlowVision.Views.Nodes
{
    /// <summary>
    /// Both operands share the single type T, which must be IComparable&lt;T&gt; so the resulting
    /// condition can order the two values.
    /// </summary>
    public abstract class ComparisonConditionNode<T> : ValueNode<bool> where T : IComparable<T>
    {
        private readonly StackPanel Panel;

        protected readonly ValueNode<T> Left;
        protected readonly ValueNode<T> Right;

        protected readonly ComboBox Operator;

        /// <summary>
        /// The operand nodes are built by the caller, and this constructor only arranges them;
        /// children are added as left, operator, right, which fixes their on-screen order.
        /// </summary>
        protected ComparisonConditionNode(int depth, ValueNode<T> left, ValueNode<T> right, ComparisonOperator initialOperator) : base(depth)
        {
            Panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
            };

            Left = left;
            Right = right;

            Operator = new ComboBox
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                MinWidth = 50,
                Height = 50,
            }.Also(x =>
            {
                // Each item pairs a ComparisonOperator value with the symbol shown to the user, so
                // SelectedValue holds the operator itself rather than the symbol.
                x.SetItemsSource(new[]
                {
                    ComparisonOperator.LessThan.Named("<"),
                    ComparisonOperator.LessThanOrEqual.Named("≤"),
                    ComparisonOperator.EqualTo.Named("="),
                    ComparisonOperator.NotEqualTo.Named("≠"),
                    ComparisonOperator.GreaterThan.Named(">"),
                    ComparisonOperator.GreaterThanOrEqual.Named("≥"),
                });
            });
            // Selecting by operator value only works because the items source was set just above.
            Operator.SelectedValue = initialOperator;

            Panel.Children.Add(Left.Element);
            // The 10-unit left margin on the operator and right operand spaces the three parts
            // apart.
            Panel.Children.Add(Operator.Also(x => { x.Margin = new Thickness(10, 0, 0, 0); }));
            Panel.Children.Add(Right.Element.Also(x => { x.Margin = new Thickness(10, 0, 0, 0); }));
        }

        public override FrameworkElement Element => Panel;

        /// <summary>
        /// The boolean value of this node is always the comparison built by the subclass.
        /// </summary>
        public override UserValue<bool> UserValue()
        {
            return ComparisonCondition();
        }

        public abstract ComparisonCondition<T> ComparisonCondition();
    }

    public class NumericComparisonConditionNode : ComparisonConditionNode<double>
    {
        /// <summary>
        /// The right operand defaults to a constant number, while the left defaults to whatever
        /// numeric type the node manager names as default.
        /// </summary>
        private static readonly TypedOption<UserValue<double>> DefaultRight = new TypedOption<UserValue<double>>(
            typeof(ConstantNumericValue));

        private static TypedOption<UserValue<double>> DefaultLeft(NodeManagerFV manager)
        {
            return new TypedOption<UserValue<double>>(manager.DefaultNumericValueType);
        }

        /// <summary>
        /// With no initial condition, the left operand uses the manager's default type, the right a
        /// constant and the operator LessThan; otherwise all three are taken from the existing
        /// condition. Operand nodes get depth + 1 because they nest inside this one.
        /// </summary>
        public NumericComparisonConditionNode(int depth, AppManagerFV manager,
                                              Option<NumericComparisonCondition> initial) : base(depth,
            new NumericDynamicValueNode(depth + 1, manager, initial.Match(() => DefaultLeft(manager.NodeManager),
                x => TypedOption.From(x.Left))),
            new NumericDynamicValueNode(depth + 1, manager,
                initial.Match(() => DefaultRight, x => TypedOption.From(x.Right))),
            initial.Match(() => ComparisonOperator.LessThan, x => x.ComparisonOperator))
        {
        }

        public override ComparisonCondition<double> ComparisonCondition()
        {
            return NumericComparisonCondition();
        }

        public NumericComparisonCondition NumericComparisonCondition()
        {
            // The selected item's value is cast back to ComparisonOperator, which matches the
            // values placed in the items source.
            return new NumericComparisonCondition(Left.UserValue(), Right.UserValue(),
                (ComparisonOperator)Operator.SelectedValue);
        }
    }
}
