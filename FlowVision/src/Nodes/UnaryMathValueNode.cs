/*
 * Edits a numeric value formed by applying one unary operation, picked from a combo box, to a
 * nested numeric value. The constructor builds the nested node one depth level deeper and places
 * the operator box to its left in a horizontal panel. UnaryMathValue reads both controls when
 * called and combines them into a UnaryMathValue.
 */
using FlowVision.Model;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Windows.Controls;
using System.Windows;
using Cyvira.WPF.Util;

namespace FlowVision.Views.Nodes
{
    public class UnaryMathValueNode : ValueNode<double>
    {
        private readonly StackPanel Panel;
        private readonly ValueNode<double> Value;
        private readonly ComboBox Operator;

        public override FrameworkElement Element => Panel;

        public UnaryMathValueNode(int depth, AppManagerFV manager, Option<UnaryMathValue> initial) : base(depth)
        {
            // A new node without an initial value seeds its inner node from the node manager's
            // DefaultNumericValueType instead of a fixed constant.
            var defaultValue = new TypedOption<UserValue<double>>(manager.NodeManager.DefaultNumericValueType);

            Panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 0)
            };

            // depth + 1 marks the inner node as nested one level below this one; an existing
            // value's InnerValue is passed down so its whole subtree is rebuilt.
            Value = new NumericDynamicValueNode(depth + 1, manager, initial.Match(
                () => defaultValue,
                x => TypedOption.From(x.InnerValue)));

            // Bottom alignment and a fixed 50-unit height keep the operator box anchored to the
            // bottom of the row beside the inner editor.
            Operator = new ComboBox
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                MinWidth = 50,
                Height = 50
            };
            // Each of the 22 entries pairs an enum member with its display text, and the list
            // order is the order the user sees; SelectedValue yields the enum member.
            Operator.SetItemsSource(new[]
            {
                ObjectUtil.Named(UnaryMathOperator.Negate, "Negate"),
                ObjectUtil.Named(UnaryMathOperator.Absolute_Value, "Absolute Value"),
                ObjectUtil.Named(UnaryMathOperator.Square_Root, "Square Root"),
                ObjectUtil.Named(UnaryMathOperator.Cube_Root, "Cube Root"),
                ObjectUtil.Named(UnaryMathOperator.Floor, "Floor"),
                ObjectUtil.Named(UnaryMathOperator.Ceiling, "Ceiling"),
                ObjectUtil.Named(UnaryMathOperator.Truncate, "Truncate"),
                ObjectUtil.Named(UnaryMathOperator.Sign, "Sign"),
                ObjectUtil.Named(UnaryMathOperator.Log_Base_Natural, "Log base natural"),
                ObjectUtil.Named(UnaryMathOperator.Log_Base_10, "Log base 10"),
                ObjectUtil.Named(UnaryMathOperator.Sin, "Sin"),
                ObjectUtil.Named(UnaryMathOperator.Cos, "Cos"),
                ObjectUtil.Named(UnaryMathOperator.Tan, "Tan"),
                ObjectUtil.Named(UnaryMathOperator.ArcSin, "ArcSin"),
                ObjectUtil.Named(UnaryMathOperator.ArcCos, "ArcCos"),
                ObjectUtil.Named(UnaryMathOperator.ArcTan, "ArcTan"),
                ObjectUtil.Named(UnaryMathOperator.SinH, "SinH"),
                ObjectUtil.Named(UnaryMathOperator.CosH, "CosH"),
                ObjectUtil.Named(UnaryMathOperator.TanH, "TanH"),
                ObjectUtil.Named(UnaryMathOperator.ArcSinH, "ArcSinH"),
                ObjectUtil.Named(UnaryMathOperator.ArcCosH, "ArcCosH"),
                ObjectUtil.Named(UnaryMathOperator.ArcTanH, "ArcTanH")
            });
            // Negate is the default for a new node. The selection is set after the items are in
            // place so that it can match an entry.
            Operator.SelectedValue = initial.Match(
                () => UnaryMathOperator.Negate,
                x => x.MathOperator);

            Panel.Children.Add(Operator);

            // The 10-unit left margin separates the inner editor from the operator box.
            Panel.Children.Add(Value.Element.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
        }

        public override UserValue<double> UserValue()
        {
            return UnaryMathValue();
        }

        public UnaryMathValue UnaryMathValue()
        {
            // The cast assumes SelectedValue holds one of the listed UnaryMathOperator members,
            // which the constructor selects at start and the user can only change to another
            // listed entry.
            return new UnaryMathValue(Value.UserValue(), (UnaryMathOperator)Operator.SelectedValue);
        }
    }
}
