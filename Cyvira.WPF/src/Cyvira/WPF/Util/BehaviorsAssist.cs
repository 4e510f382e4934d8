/*
 * Lets XAML attach a list of behavior types to a UI element. When the attached property changes,
 * each listed type that has a public parameterless constructor is instantiated, and the element's
 * behavior collection is rebuilt from those instances. The file also holds a behavior that hands
 * mouse-wheel scrolling to a parent once a ScrollViewer reaches its top or bottom. It also holds a
 * popup subclass that exposes its base class's non-public Background dependency property through
 * reflection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;
using System.Linq;
using Cyvira.Core.Util;

namespace Cyvira.WPF.Util
{
  // Instances of this class define behaviors to add to a UI element.
  // The default constructor allows defining behaviors in XAML.
  public class BehaviorList : System.Collections.Generic.List<Type>
  {
    public BehaviorList() { }
  }

  // This class contains a bindable XAML property to attach a list of Behaviors to a XAML element.
  public static class BehaviorsAssist
  {
    /// <summary>
    /// Every change of this attached property runs BehaviorsPropertyChanged. It is registered with
    /// AffectsMeasure, so a change also invalidates layout.
    /// </summary>
    public static readonly DependencyProperty BehaviorsProperty =
      DependencyProperty.RegisterAttached("Behaviors", typeof(BehaviorList), typeof(BehaviorsAssist),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure,
          BehaviorsPropertyChanged));

    private static void BehaviorsPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e) {
      // A null new value never reaches SetBehaviors, so behaviors already on the element stay when
      // the property is cleared.
      if (dependencyObject is UIElement element && e.NewValue is BehaviorList behaviors) SetBehaviors(element, behaviors);
    }

    /// <summary>
    /// Storing a list that is already the current value raises no property change, so a call that
    /// comes from the change callback does not recurse.
    /// </summary>
    public static void SetBehaviors(UIElement element, BehaviorList value) {
      if (value is null) value = new BehaviorList();
      element.SetValue(BehaviorsProperty, value);
      var collection = Microsoft.Xaml.Behaviors.Interaction.GetBehaviors(element);
      // The whole Interaction collection is cleared, including behaviors that were not added
      // through this property.
      collection.Clear();
      // Types without a public parameterless constructor are skipped. Instances that are not a
      // Behavior are discarded without being added.
      foreach (var type in value)
        type.GetConstructors().TryFind(x => x.IsPublic && (x.GetParameters().Length == 0)).IfSome(info => {
          if (info.Invoke(Array.Empty<object>()) is Behavior behavior) collection.Add(behavior);
        });
    }

    /// <summary>
    /// When the property is unset, a new empty list is returned but is not stored on the element.
    /// </summary>
    public static BehaviorList GetBehaviors(UIElement element) => (BehaviorList)element.GetValue(BehaviorsProperty) ?? new BehaviorList();
  }

  public class BubbleScrollAtLimit : Behavior<FrameworkElement>
  {
    protected override void OnAttached() {
      base.OnAttached();
      AssociatedObject.PreviewMouseWheel += PreviewMouseWheel;
    }

    protected override void OnDetaching() {
      AssociatedObject.PreviewMouseWheel -= PreviewMouseWheel;
      base.OnDetaching();
    }

    private void PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
      // The sender is included along with the associated element's descendants, so a ScrollViewer
      // used directly as the associated element is also checked.
      if (sender is DependencyObject dependencyObject)
        AssociatedObject.AllChildren().Concat(new[] {dependencyObject}).OfType<ScrollViewer>().ToList().ForEach(it => {
          var offset = it.ContentVerticalOffset;
          // A positive Delta means wheel-up. An offset below 0.01 counts as already at the top.
          var scrollAtTop = (offset < 0.01) && (e.Delta > 0);
          // Example: with ScrollableHeight 300, an offset of 299.995 and a Delta of -120 counts as
          // the bottom, because the gap is under 0.01.
          var scrollAtBottom = (Math.Abs(offset - it.ScrollableHeight) < 0.01) && (e.Delta < 0);
          if (scrollAtTop || scrollAtBottom)
            if (it.Parent is UIElement parent) {
              // Marking the preview event handled keeps the inner viewer from consuming the wheel.
              // The copy raised on the logical parent then bubbles up to an outer scroller. When
              // Parent is null or not a UIElement, nothing changes.
              e.Handled = true;
              parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) {RoutedEvent = UIElement.MouseWheelEvent});
            }
        });
    }
  }

  public class ComboBoxPopupEx : MaterialDesignThemes.Wpf.ComboBoxPopup
  {
    /// <summary>
    /// The base class's static non-public BackgroundProperty field is read by reflection when the
    /// type initializes. If that field is absent, GetValue is called on null and type
    /// initialization fails.
    /// </summary>
    public static readonly DependencyProperty BackgroundProperty =
      (DependencyProperty)typeof(MaterialDesignThemes.Wpf.ComboBoxPopup).GetField("BackgroundProperty",
        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
       .GetValue(null);

    /// <summary>
    /// This hides the inherited Background property, and both accessors forward to the base.
    /// </summary>
    public new System.Windows.Media.Brush Background {
      get => base.Background;
      set => base.Background = value;
    }
  }
}
