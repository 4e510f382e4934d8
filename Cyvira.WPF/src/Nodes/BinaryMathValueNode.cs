/*
 * Builds a horizontal editor for a two-operand math expression: left operand, operator picker,
 * right operand. Each operand is a nested dynamic node, so it can itself be a constant, an IO
 * value or another expression. BinaryMathValue reads all three controls only when called, so edits
 * made in the UI are picked up at that moment.
 */
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Util;
using System.Windows;
using System.Windows.Controls;

namespace Cyvira.WPF.Views.Nodes
{
  public class BinaryMathValueNode
    : ValueNode<double>
  {
    private readonly StackPanel Panel;
    private readonly ValueNode<double> Left;
    private readonly ValueNode<double> Right;
    private readonly ComboBox Operator;

    public override FrameworkElement Element => Panel;

    public BinaryMathValueNode(int depth, AppManagerWPF manager, Option<BinaryMathValue> initial)
      : base(depth)
    {
      // With no initial value, the left operand starts as the node manager's default numeric type
      // and the right operand starts as a constant. For example, a new node shows the default left
      // editor, "x + y", and a constant field holding 0.
      var defaultLeft = new TypedOption<UserValue<double>>(manager.NodeManager.DefaultNumericValueType);
      var defaultRight = new TypedOption<UserValue<double>>(typeof(ConstantNumericValue));

      Panel =
        new StackPanel
        {
          Orientation = Orientation.Horizontal,
          Margin = new Thickness(0, 5, 0, 0)
        };

      // Operands are created one level deeper, so their borders take the next depth background and
      // nested expressions stay visually distinct.
      Left = new NumericDynamicValueNode(depth + 1, manager, initial.Match
          (
            () => defaultLeft,
            x => TypedOption.From<UserValue<double>>(x.Left)
          )
        );

      Right = new NumericDynamicValueNode(depth + 1, manager, initial.Match
          (
            () => defaultRight,
            x => TypedOption.From<UserValue<double>>(x.Right)
          )
        );

      Operator =
        new ComboBox
        {
          VerticalAlignment = VerticalAlignment.Bottom,
          MinWidth = 100,
          Height = 50
        };

      Operator.SetItemsSource(new[]
      {
        BinaryMathOperator.Add    .Named("x + y"),
        BinaryMathOperator.Subtract.Named("x - y"),
        BinaryMathOperator.Multiply.Named("x * y"),
        BinaryMathOperator.Divide   .Named("x / y"),
        BinaryMathOperator.Modulo         .Named("x mod y"),
        BinaryMathOperator.Exponent      .Named("x to the y power"),
        BinaryMathOperator.LogBase      .Named("Log base x of y"),
        BinaryMathOperator.Minimum        .Named("Min(x, y)"),
        BinaryMathOperator.Maximum        .Named("Max(x, y)"),
        BinaryMathOperator.RoundMidpointAwayFromZero    .Named("Round x to y places"),
        BinaryMathOperator.RoundMidpointToEven.Named("Round x to y places (banker's)"),
      });

      // A new node starts on Add; an existing value restores its operator, which must be one of
      // the listed items for the selection to show.
      Operator.SelectedValue = initial.Match(() => BinaryMathOperator.Add, x => x.MathOperator);

      // Child order (left, operator, right) matches the "x op y" labels; the 10-pixel left margins
      // space the operator and the right operand.
      Panel.Children.Add(Left.Element);

      Panel.Children.Add
      (
        Operator.Also(x =>
        {
          x.Margin = new Thickness(10, 0, 0, 0);
        })
      );

      Panel.Children.Add
      (
        Right.Element.Also(x =>
        {
          x.Margin = new Thickness(10, 0, 0, 0);
        })
      );
    }

    public override UserValue<double> UserValue()
      => BinaryMathValue();

    /// <summary>
    /// The operator is cast from the combo box's selected value, and the operands are read from the
    /// child nodes at call time.
    /// </summary>
    public BinaryMathValue BinaryMathValue() =>
      new BinaryMathValue(Left.UserValue(), Right.UserValue(), (BinaryMathOperator)Operator.SelectedValue);
  }
}
