using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FlowVision.Views.Dialogs
{
    /// <summary>
    /// Title bar of a window: the title in the first column, buttons in the second; dragging it
    /// moves the window.
    /// </summary>
    public class Topbar : Grid
    {
        public Topbar()
        {
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Window.GetWindow(this)?.DragMove();
        }
    }
}
