/*
 * Wraps a value editor with a type picker, so the user can choose which kind of value to build.
 * The picker lists the supplied named types. Changing the selection replaces the nested parameter
 * editor with a fresh one made by the supplied factory. UserValue always delegates to whichever
 * parameter editor is current. The border background depends on the node's depth.
 */
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Cyvira.WPF.Views.Nodes
{
  public abstract class DynamicValueNode<T>
    : ValueNode<T>
  {
    /// <summary>
    /// Looked up once from the application resources; the result is null if the resource is missing
    /// or is not a brush.
    /// </summary>
    public static readonly Brush OutlineBrush =
      Application.Current.TryFindResource("CyviraText") as Brush;

    private readonly Border Border;
    private readonly StackPanel Panel;
    private readonly ComboBox Type;

    private ValueNode<T> Parameters;

    public override FrameworkElement Element => Border;

    protected DynamicValueNode(
      int depth,
      AppManagerWPF manager,
      ImmutableList<Named<Type>> types,
      TypedOption<Core.Values.UserValue<T>> initial,
      Func<int, TypedOption<Core.Values.UserValue<T>>, ValueNode<T>> valueNode
    )
      : base(depth)
    {
      // Rejects any listed type that could not produce a UserValue<T>, so the casts made when
      // choosing types hold.
      if (!types.Select(x => x.Value).All(typeof(Core.Values.UserValue<T>).IsAssignableFrom))
      {
        throw new Exception($"Expected all types to have type {nameof(Core.Values.UserValue<T>)}<{typeof(T).Name}>.");
      }

      Border =
        new Border
        {
          Background = manager.NodeManager.DepthBackground(depth),
          BorderBrush = OutlineBrush,
          BorderThickness = new Thickness(1)
        };

      Panel =
        new StackPanel
        {
          Orientation = Orientation.Horizontal,
          Margin = new Thickness(5)
        };

      Type =
        new ComboBox
        {
          VerticalAlignment = VerticalAlignment.Bottom,
          MinWidth = 150,
          Height = 50
        };

      Type.SetItemsSource(types);
      Type.SetResourceReference(Control.ForegroundProperty, "CyviraText");

      // The first listed type that the initial type can be assigned to is selected; if none
      // matches, nothing is selected.
      if (types.TryFind(x => x.Value.IsAssignableFrom(initial.Type)).HasValue(out var selectedType))
      {
        Type.SelectedValue = selectedType.Value;
      }

      // The parameter editor shares this node's depth; the factory decides the depth of anything
      // it nests.
      Parameters = valueNode(depth, initial);

      Type.VerticalAlignment = Parameters.SuggestedDynamicAlignment;

      Border.Child = Panel;

      Panel.Children.Add(Type);

      Panel.Children.Add
      (
        Parameters.Element.Also(x =>
        {
          x.Margin = new Thickness(10, 0, 0, 0);
        })
      );

      // The handler is attached after the initial selection is set, so the constructor's choice
      // does not rebuild the editor that was just created.
      Type.SelectionChanged += (sender, e) =>
      {
        Panel.Children.Remove(Parameters.Element);
        // The new editor gets only the chosen type and no value, so anything entered in the
        // previous editor is discarded.
        Parameters = valueNode(depth, new TypedOption<Core.Values.UserValue<T>>((Type)Type.SelectedValue));

        // Index 1 keeps the editor directly after the type picker, which is always child 0.
        Panel.Children.Insert
        (
          1,
          Parameters.Element.Also(x =>
          {
            x.Margin = new Thickness(10, 0, 0, 0);
          })
        );

        Type.VerticalAlignment = Parameters.SuggestedDynamicAlignment;
      };
    }

    public override Core.Values.UserValue<T> UserValue() =>
      Parameters.UserValue();
  }
}
