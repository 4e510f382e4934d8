/*
 * Edits a fixed number in a hinted text box. A new node shows 0, and an existing value shows its
 * full-precision string. The text is parsed only when the value is requested, and invalid text
 * fails with the given message.
 */
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using System.Windows;
using System.Windows.Controls;

namespace Cyvira.WPF.Views.Nodes
{
  public class ConstantNumericValueNode
    : ValueNode<double>
  {
    private readonly TextBox Value;

    public override FrameworkElement Element => Value;

    public ConstantNumericValueNode(int depth, Option<Core.Values.ConstantNumericValue> initial)
      : base(depth)
    {
      Value = NodeManager.HintTextBox("Value");

      Value.MinWidth = 100;

      Value.Text = initial.Match(() => 0.ToString(), x => x.ConstantValue.ToStringFull());
    }

    public override UserValue<double> UserValue() =>
      ConstantNumericValue();

    public ConstantNumericValue ConstantNumericValue() =>
      new ConstantNumericValue
      (
        Value.Text.ParseDouble().RequireValue("Value must be a valid number.")
      );
  }
}
