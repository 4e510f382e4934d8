/*
 * Helpers for WPF views: moving observable results onto the UI dispatcher, disposing along with a
 * window, disabling controls while async click handlers run, and filling item controls with named
 * values. They also walk the visual tree, convert hex colors, and find, size, own, show and close
 * windows. ShowUniqueChildWindow and ShowDialogActive both use ActiveWindow to choose an owner,
 * falling back to the main window. Most methods touch UI objects or Application.Current, so they
 * must run on the UI thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Cyvira.Core.Util;

namespace Cyvira.WPF.Util
{
    public enum WindowMode
    {
        Normal,
        Maximized,
    }

    public static class WPFUtil
    {
        public static IObservable<T> ObserveOnWPF<T>(this IObservable<T> source)
        {
            // Each call creates a context over the application's dispatcher, so OnNext calls are
            // posted to the UI thread.
            return source.ObserveOn(new DispatcherSynchronizationContext(Application.Current.Dispatcher));
        }

        /// <summary>
        /// Disposes when the window holding owner closes. An element not yet in a window is
        /// hooked on its first Loaded.
        /// </summary>
        public static void DisposeOnWindowClose(this IDisposable disposable, DependencyObject owner)
        {
            // The owner may itself be the window.
            var window = owner as Window ?? Window.GetWindow(owner);
            if (window != null)
            {
                window.Closed += (sender, e) => disposable.Dispose();
            }
            else if (owner is FrameworkElement element)
            {
                // Starts as null so the lambda can refer to itself and unsubscribe.
                RoutedEventHandler loaded = null;
                loaded = (sender, e) =>
                {
                    // Unhooking after the first load keeps later Loaded events from adding more
                    // Closed handlers.
                    element.Loaded -= loaded;
                    if (Window.GetWindow(element) != null)
                    {
                        // The element is now inside a window, so this call takes the first branch;
                        // if no window appeared, nothing is registered.
                        disposable.DisposeOnWindowClose(element);
                    }
                };
                element.Loaded += loaded;
            }
        }

        /// <summary>
        /// Runs body on each click, with the button disabled until it finishes and at least
        /// minDuration has passed.
        /// </summary>
        public static void ClickWait(this ButtonBase button, Func<Task> body, TimeSpan? minDuration = null)
        {
            // Every click starts its own Wait; disabling the button is what blocks overlapping
            // runs.
            button.Click += (sender, e) => Wait(button, body, minDuration);
        }

        public static void ClickWait(this MenuItem item, Func<Task> body, TimeSpan? minDuration = null)
        {
            item.Click += (sender, e) => Wait(item, body, minDuration);
        }

        /// <summary>
        /// Because this is async void, an exception from body reaches the synchronization context
        /// after the finally has already re-enabled the element.
        /// </summary>
        private static async void Wait(UIElement element, Func<Task> body, TimeSpan? minDuration)
        {
            element.IsEnabled = false;
            try
            {
                // For example, a body of 200 ms with a minDuration of 1 s keeps the element
                // disabled for 1 s.
                await Task.WhenAll(body(), Task.Delay(minDuration ?? TimeSpan.Zero));
            }
            finally
            {
                element.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows the items by Name; SelectedValue is the raw Value and is kept across refreshes
        /// while still listed.
        /// </summary>
        public static void SetItemsSource<T>(this ItemsControl control, IEnumerable<Named<T>> items)
        {
            var selector = control as Selector;
            // Captured before ItemsSource is replaced, because the new list may reset the
            // selection.
            var selected = selector?.SelectedValue;
            control.DisplayMemberPath = nameof(Named<T>.Name);
            if (selector != null)
            {
                selector.SelectedValuePath = nameof(Named<T>.Value);
            }
            // ToList snapshots the items, so later changes to a lazy source are not shown.
            control.ItemsSource = items.ToList();
            // Restores the earlier Value only when it was set and the refresh changed it.
            if (selector != null && selected != null && !Equals(selector.SelectedValue, selected))
            {
                selector.SelectedValue = selected;
            }
        }

        public static void SetItemsSource<T>(this ItemsControl control, params Named<T>[] items)
        {
            // The cast picks the IEnumerable overload; passing the array directly would resolve to
            // this overload again and recurse.
            control.SetItemsSource((IEnumerable<Named<T>>)items);
        }

        public static void SetItemsSourceRaw<T>(this ItemsControl control, IEnumerable<T> items)
        {
            control.ItemsSource = items.ToList();
        }

        public static void Populate(this IList list, IEnumerable items)
        {
            // Clearing first leaves the list holding exactly the given items.
            list.Clear();
            foreach (var item in items)
            {
                list.Add(item);
            }
        }

        public static IEnumerable<DependencyObject> AllChildren(this DependencyObject parent)
        {
            // Pre-order depth-first: each child is yielded before its own descendants.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                yield return child;
                foreach (var inner in child.AllChildren())
                {
                    yield return inner;
                }
            }
        }

        public static string ToHex(this Color color)
        {
            // Order is alpha, red, green, blue; opaque red gives #FFFF0000.
            return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        public static Color HexColor(this string hex)
        {
            // ColorConverter also accepts named colors; a string it cannot parse throws.
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        public static Brush HexBrush(string hex)
        {
            return new SolidColorBrush(hex.HexColor());
        }

        /// <summary>
        /// Scales the RGB channels by weight: below 1 darkens, above 1 lightens.
        /// </summary>
        public static Color Shade(Color color, double weight)
        {
            // Alpha is kept unchanged; for example, 100 at weight 0.5 gives 50, and 200 at weight
            // 1.5 gives 300, clamped to 255.
            byte scale(byte channel) => (byte)Math.Clamp(Math.Round(channel * weight), 0, 255);
            return Color.FromArgb(color.A, scale(color.R), scale(color.G), scale(color.B));
        }

        /// <summary>
        /// Activates the open window of type T that matches, or creates one, connects it and shows
        /// it. size is in percent of the work area; modal shows it as a dialog of the active window.
        /// </summary>
        public static T ShowUniqueChildWindow<T>(Action<T> connect = null, Func<T, bool> isMatch = null, bool modal = false, (double Width, double Height)? size = null) where T : Window, new()
        {
            // With isMatch null, any open window of type T matches, and the first one found is
            // reused.
            var existing = Application.Current.Windows.OfType<T>().FirstOrDefault(x => isMatch == null || isMatch(x));
            if (existing != null)
            {
                existing.Activate();
                return existing;
            }
            var window = new T();
            // A modal window is owned by the active window; otherwise it is owned by the main
            // window.
            var owner = modal ? ActiveWindow() : Application.Current.MainWindow;
            // WPF does not accept a window as its own owner, so that case and hidden owners are
            // skipped.
            if (owner != null && owner != window && owner.IsVisible)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            if (size is (double width, double height))
            {
                // For example, size (50, 80) on a 1920 by 1040 work area gives 960 by 832.
                window.Width = SystemParameters.WorkArea.Width * width / 100;
                window.Height = SystemParameters.WorkArea.Height * height / 100;
            }
            // connect runs before the window is shown; for a modal window, ShowDialog blocks until
            // it closes, so the returned window is already closed.
            connect?.Invoke(window);
            if (modal)
            {
                window.ShowDialog();
            }
            else
            {
                window.Show();
            }
            return window;
        }

        public static bool? ShowDialogActive(Window window)
        {
            var owner = ActiveWindow();
            if (owner != null && owner != window && owner.IsVisible)
            {
                window.Owner = owner;
            }
            return window.ShowDialog();
        }

        public static void CloseWindowsOfType<T>() where T : Window
        {
            // The window list is copied first, because closing a window changes
            // Application.Current.Windows.
            foreach (var window in Application.Current.Windows.OfType<T>().ToList())
            {
                window.Close();
            }
        }

        public static void CenterOnParent(Window window)
        {
            var parent = window.Owner ?? Application.Current.MainWindow;
            if (parent != null && parent != window)
            {
                // Uses the actual sizes, so it is only meaningful after layout; for example, a
                // parent at Left 100 and 800 wide with a 400-wide window gives Left 300.
                window.Left = parent.Left + (parent.ActualWidth - window.ActualWidth) / 2;
                window.Top = parent.Top + (parent.ActualHeight - window.ActualHeight) / 2;
            }
        }

        private static Window ActiveWindow()
        {
            return Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ?? Application.Current.MainWindow;
        }
    }
}
