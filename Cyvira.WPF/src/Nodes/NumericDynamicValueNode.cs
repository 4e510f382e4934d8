/*
 * Dynamic value node for numbers. It uses the node manager's list of numeric value types and its
 * From factory to build each parameter editor.
 */
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace Cyvira.WPF.Views.Nodes
{
  public class NumericDynamicValueNode
    : DynamicValueNode<double>
  {
    public NumericDynamicValueNode(int depth, AppManagerWPF manager, TypedOption<UserValue<double>> initial)
      : base(depth, manager, manager.NodeManager.AvailableNumericUserValueTypes, initial, manager.NodeManager.From)
    {
    }
  }
}
