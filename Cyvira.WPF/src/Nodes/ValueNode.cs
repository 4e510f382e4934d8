/*
 * Common base for value editors: a nesting depth, a UI element, and a method that builds the value
 * from the current input.
 */
using Cyvira.WPF.Util;
using System.Windows;

namespace Cyvira.WPF.Views.Nodes
{
  public abstract class ValueNode<T>
  {
    public int Depth { get; }
    public abstract FrameworkElement Element { get; }
    /// <summary>
    /// Bottom by default; a dynamic node aligns its type picker to this value.
    /// </summary>
    public virtual VerticalAlignment SuggestedDynamicAlignment =>
      VerticalAlignment.Bottom;

    public ValueNode(int depth)
    {
      Depth = depth;
    }

    public abstract Core.Values.UserValue<T> UserValue();
  }
}
