// Stand-in for MaterialDesignThemes.Wpf (not served): XAML namespace mapping and the attached-property helpers the views set.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Each attached property here only holds a value and has no change handler; in the library the
    /// control styles read these values to show hints, switch off transitions, swap toggle content
    /// and paint color zones.
    /// </summary>
    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty =
            DependencyProperty.RegisterAttached("Hint", typeof(object), typeof(HintAssist), new PropertyMetadata(null));

        public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);

        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);
    }

    public static class TransitionAssist
    {
        public static readonly DependencyProperty DisableTransitionsProperty =
            DependencyProperty.RegisterAttached("DisableTransitions", typeof(bool), typeof(TransitionAssist), new PropertyMetadata(false));

        public static void SetDisableTransitions(DependencyObject element, bool value) => element.SetValue(DisableTransitionsProperty, value);

        public static bool GetDisableTransitions(DependencyObject element) => (bool)element.GetValue(DisableTransitionsProperty);
    }

    public static class ToggleButtonAssist
    {
        public static readonly DependencyProperty OnContentProperty =
            DependencyProperty.RegisterAttached("OnContent", typeof(object), typeof(ToggleButtonAssist), new PropertyMetadata(null));

        public static void SetOnContent(DependencyObject element, object value) => element.SetValue(OnContentProperty, value);

        public static object GetOnContent(DependencyObject element) => element.GetValue(OnContentProperty);
    }

    public static class ColorZoneAssist
    {
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.RegisterAttached("Background", typeof(Brush), typeof(ColorZoneAssist), new PropertyMetadata(null));

        public static void SetBackground(DependencyObject element, Brush value) => element.SetValue(BackgroundProperty, value);

        public static Brush GetBackground(DependencyObject element) => (Brush)element.GetValue(BackgroundProperty);
    }
}
