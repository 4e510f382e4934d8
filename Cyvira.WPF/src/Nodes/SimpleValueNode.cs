/*
 * Holds a fixed value with no visible editor. The element is collapsed, and UserValue returns the
 * same instance on every call.
 */
using Cyvira.Core.Values;
using System.Windows;

namespace Cyvira.WPF.Views.Nodes
{
  public class SimpleValueNode<T>
    : ValueNode<T>
  {
    private readonly UserValue<T> _UserValue;

    public override FrameworkElement Element { get; } =
      new FrameworkElement
      {
        Visibility = Visibility.Collapsed
      };

    public SimpleValueNode(int depth, UserValue<T> value)
      : base(depth)
    {
      _UserValue = value;
    }

    public override UserValue<T> UserValue() => _UserValue;
  }
}
