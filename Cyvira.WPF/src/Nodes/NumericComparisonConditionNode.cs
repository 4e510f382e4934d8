/*
 * Numeric form of the comparison node. It builds two numeric child nodes one level deeper and
 * reads their values and the chosen operator back as a numeric comparison condition.
 */
using System.Windows.Controls;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace Cyvira.WPF.Views.Nodes
{
    public class NumericComparisonConditionNode : ComparisonConditionNode<double>
    {
        /// <summary>
        /// A new node compares the default numeric value type on the left with a constant on the
        /// right, using less-than. When an initial condition is given, all three parts come from it
        /// instead.
        /// </summary>
        private static readonly TypedOption<UserValue<double>> DefaultRight = new TypedOption<UserValue<double>>(typeof(ConstantNumericValue));

        public NumericComparisonConditionNode(int depth, AppManagerWPF manager, Option<NumericComparisonCondition> initial) : base(
            depth,
            new NumericDynamicValueNode(
                depth + 1,
                manager,
                initial.Match(() => DefaultLeft(manager.NodeManager), x => TypedOption.From(x.Left))),
            new NumericDynamicValueNode(
                depth + 1,
                manager,
                initial.Match(() => DefaultRight, x => TypedOption.From(x.Right))
            ),
            initial.Match(() => ComparisonOperator.LessThan, x => x.ComparisonOperator)
        )
        {
        }

        /// <summary>
        /// A method rather than a static field, because the left default depends on the node
        /// manager passed in.
        /// </summary>
        private static TypedOption<UserValue<double>> DefaultLeft(NodeManager manager) => new TypedOption<UserValue<double>>(manager.DefaultNumericValueType);

        public override ComparisonCondition<double> ComparisonCondition() => NumericComparisonCondition();

        /// <summary>
        /// Unboxing SelectedValue throws if no operator is selected.
        /// </summary>
        public NumericComparisonCondition NumericComparisonCondition() => new NumericComparisonCondition(Left.UserValue(), Right.UserValue(), (ComparisonOperator)Operator.SelectedValue);
    }
}
