/*
 * Base for a boolean node that compares two child value nodes of one comparable type, with an
 * operator picker between them. The constructor lays them out left, operator, right in one
 * horizontal panel. Subclasses build the children and implement ComparisonCondition, and UserValue
 * forwards to it so the whole node yields a bool condition.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;

namespace Cyvira.WPF.Views.Nodes
{
    public abstract class ComparisonConditionNode<T> : ValueNode<bool>
        where T : IComparable<T>
    {
        /// <summary>
        /// Horizontal container exposed as Element; it holds the left element, the combo box and
        /// the right element, in that order.
        /// </summary>
        private readonly StackPanel Panel;

        protected readonly ValueNode<T> Left;
        protected readonly ValueNode<T> Right;
        protected readonly ComboBox Operator;

        public abstract ComparisonCondition<T> ComparisonCondition();

        public override FrameworkElement Element => Panel;

        protected ComparisonConditionNode(int depth, ValueNode<T> left, ValueNode<T> right, ComparisonOperator initialOperator) : base(depth)
        {
            Panel = new StackPanel { Orientation = Orientation.Horizontal };
            Left = left;
            Right = right;
            Operator = new ComboBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 50,
                Height = 50,
            };

            // Each entry pairs an operator with its display symbol, and subclasses read the
            // operator back from SelectedValue.
            Operator.SetItemsSource(new[]
            {
                ObjectUtil.Named(ComparisonOperator.LessThan, "<"),
                ObjectUtil.Named(ComparisonOperator.LessThanOrEqualTo, "≤"),
                ObjectUtil.Named(ComparisonOperator.EqualTo, "="),
                ObjectUtil.Named(ComparisonOperator.NotEqualTo, "≠"),
                ObjectUtil.Named(ComparisonOperator.GreaterThan, ">"),
                ObjectUtil.Named(ComparisonOperator.GreaterThanOrEqualTo, "≥"),
            });

            Operator.SelectedValue = initialOperator;

            Panel.Children.Add(Left.Element);
            // The 10-unit left margin on the operator and the right element spaces the three parts
            // apart.
            Panel.Children.Add(Operator.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
            Panel.Children.Add(Right.Element.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
        }

        public override UserValue<bool> UserValue() => ComparisonCondition();
    }
}
