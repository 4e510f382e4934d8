/*
 * Edits a numeric value formed by applying one single-argument math function to an inner numeric
 * value. The constructor lays out an operator drop-down followed by a nested numeric editor, and
 * seeds both from an existing UnaryMathValue when one is given. UnaryMathValue pairs the inner
 * editor's current value with the selected operator each time it is called.
 */
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using System.Windows;
using System.Windows.Controls;
using static Cyvira.Core.Util.ObjectUtil;
using Cyvira.Core.Services;

namespace Cyvira.WPF.Views.Nodes
{
    public class UnaryMathValueNode : ValueNode<double>
    {
        private readonly StackPanel Panel;
        private readonly ValueNode<double> Value;
        private readonly ComboBox Operator;

        public override FrameworkElement Element => Panel;

        public UnaryMathValueNode(int depth, AppManagerWPF manager, Option<UnaryMathValue> initial)
            : base(depth)
        {
            // Used only when there is no initial value. The inner editor then starts from the
            // manager's default numeric value type rather than from a fixed constant.
            var defaultValue = new TypedOption<UserValue<double>>(manager.NodeManager.DefaultNumericValueType);
            Panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 0),
            };
            // Nested one level deeper than this node, in the same way as the branch editors in
            // ConditionalValueNode.
            Value = new NumericDynamicValueNode(depth + 1, manager,
                initial.Match(() => defaultValue, x => TypedOption.From(x.InnerValue))
            );
            Operator = new ComboBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 50,
                Height = 50,
            };
            // Items pair each UnaryMathOperator with its display text, 22 in all. SelectedValue is
            // therefore the enum member itself, so it can be set and cast back directly.
            Operator.SetItemsSource(new[]
            {
                ObjectUtil.Named(UnaryMathOperator.Negate, "Negate"),
                ObjectUtil.Named(UnaryMathOperator.Absolute, "Absolute Value"),
                ObjectUtil.Named(UnaryMathOperator.SquareRoot, "Square Root"),
                ObjectUtil.Named(UnaryMathOperator.CubeRoot, "Cube Root"),
                ObjectUtil.Named(UnaryMathOperator.Floor, "Floor"),
                ObjectUtil.Named(UnaryMathOperator.Ceiling, "Ceiling"),
                ObjectUtil.Named(UnaryMathOperator.Truncate, "Truncate"),
                ObjectUtil.Named(UnaryMathOperator.Sign, "Sign"),
                ObjectUtil.Named(UnaryMathOperator.LogNatural, "Log base natural"),
                ObjectUtil.Named(UnaryMathOperator.Log10, "Log base 10"),
                ObjectUtil.Named(UnaryMathOperator.Sine, "Sin"),
                ObjectUtil.Named(UnaryMathOperator.Cosine, "Cos"),
                ObjectUtil.Named(UnaryMathOperator.Tangent, "Tan"),
                ObjectUtil.Named(UnaryMathOperator.ArcSine, "ArcSin"),
                ObjectUtil.Named(UnaryMathOperator.ArcCosine, "ArcCos"),
                ObjectUtil.Named(UnaryMathOperator.ArcTangent, "ArcTan"),
                ObjectUtil.Named(UnaryMathOperator.SineHyperbolic, "SinH"),
                ObjectUtil.Named(UnaryMathOperator.CosineHyperbolic, "CosH"),
                ObjectUtil.Named(UnaryMathOperator.TangentHyperbolic, "TanH"),
                ObjectUtil.Named(UnaryMathOperator.ArcSineHyperbolic, "ArcSinH"),
                ObjectUtil.Named(UnaryMathOperator.ArcCosineHyperbolic, "ArcCosH"),
                ObjectUtil.Named(UnaryMathOperator.ArcTangentHyperbolic, "ArcTanH"),
            });
            // A new node starts on Negate. Otherwise the stored operator is reselected; for
            // example, a saved Square Root value reopens with Square Root showing.
            Operator.SelectedValue = initial.Match(() => UnaryMathOperator.Negate, x => x.MathOperator);
            Panel.Children.Add(Operator);
            Panel.Children.Add(Value.Element.Also(x => x.Margin = new Thickness(10, 0, 0, 0)));
        }

        public override UserValue<double> UserValue() => UnaryMathValue();

        /// <summary>
        /// The cast unboxes SelectedValue. With no item selected it would be null, and the cast
        /// would throw.
        /// </summary>
        public UnaryMathValue UnaryMathValue() => new UnaryMathValue(
            innerValue: Value.UserValue(),
            mathOperator: (UnaryMathOperator)Operator.SelectedValue
        );
    }
}
