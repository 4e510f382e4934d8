// Stand-in for MaterialDesignThemes.Wpf (not served): DrawerHost shows LeftDrawerContent beside its Content while IsLeftDrawerOpen.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf
{
    public class DrawerHost : ContentControl
    {
        public static readonly RoutedCommand OpenDrawerCommand = new RoutedCommand();

        public static readonly RoutedCommand CloseDrawerCommand = new RoutedCommand();

        public static readonly DependencyProperty IsLeftDrawerOpenProperty =
            DependencyProperty.Register(nameof(IsLeftDrawerOpen), typeof(bool), typeof(DrawerHost),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty LeftDrawerContentProperty =
            DependencyProperty.Register(nameof(LeftDrawerContent), typeof(object), typeof(DrawerHost), new PropertyMetadata(null));

        static DrawerHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DrawerHost), new FrameworkPropertyMetadata(typeof(DrawerHost)));
        }

        public DrawerHost()
        {
            // Always opens the left drawer and ignores the command parameter, whereas the library
            // reads a Dock parameter to choose which drawer opens.
            CommandBindings.Add(new CommandBinding(OpenDrawerCommand, (sender, e) => IsLeftDrawerOpen = true));
            CommandBindings.Add(new CommandBinding(CloseDrawerCommand, (sender, e) => IsLeftDrawerOpen = false));
        }

        public bool IsLeftDrawerOpen
        {
            get => (bool)GetValue(IsLeftDrawerOpenProperty);
            set => SetValue(IsLeftDrawerOpenProperty, value);
        }

        public object LeftDrawerContent
        {
            get => GetValue(LeftDrawerContentProperty);
            set => SetValue(LeftDrawerContentProperty, value);
        }
    }
}
