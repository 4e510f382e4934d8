// Stand-in for MaterialDesignThemes.Wpf (not served): PackIcon (shows its Kind name), PopupBox, Card, ColorPicker (R/G/B sliders), ComboBoxPopup.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Only the kinds listed here exist, while the library's enum names thousands of icons, each
    /// mapped to vector path data.
    /// </summary>
    public enum PackIconKind
    {
        AddBoxOutline,
        AddCircleOutline,
        AlertCircle,
        AlertCircleOutline,
        ArrowDownBox,
        CancelRemoveDelete,
        Check,
        CheckCircle,
        CheckCircleOutline,
        Close,
        Cog,
        ContentCopy,
        ContentSave,
        DragVertical,
        Information,
        Numeric0,
        Pause,
        Pencil,
        Plus,
        Record,
        Refresh,
        ScaleBalance,
    }

    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon), new PropertyMetadata(default(PackIconKind)));

        static PackIcon()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(typeof(PackIcon)));
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }

    public class PopupBox : ContentControl
    {
        public static readonly DependencyProperty IsPopupOpenProperty =
            DependencyProperty.Register(nameof(IsPopupOpen), typeof(bool), typeof(PopupBox),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        static PopupBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PopupBox), new FrameworkPropertyMetadata(typeof(PopupBox)));
        }

        public PopupBox()
        {
            AddHandler(MenuItem.ClickEvent, new RoutedEventHandler((sender, e) => IsPopupOpen = false));
        }

        public bool IsPopupOpen
        {
            get => (bool)GetValue(IsPopupOpenProperty);
            set => SetValue(IsPopupOpenProperty, value);
        }
    }

    /// <summary>
    /// Card adds nothing to ContentControl here, while the library's Card comes with its own
    /// rounded, shadowed template.
    /// </summary>
    public class Card : ContentControl
    {
    }

    /// <summary>
    /// Three 0 to 255 sliders set red, green and blue and keep the current alpha, where the
    /// library's picker offers a saturation area with a hue slider.
    /// </summary>
    public class ColorPicker : ContentControl
    {
        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register(nameof(Color), typeof(Color), typeof(ColorPicker),
                new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ColorPropertyChanged));

        private readonly Slider _red = new Slider { Maximum = 255 };
        private readonly Slider _green = new Slider { Maximum = 255 };
        private readonly Slider _blue = new Slider { Maximum = 255 };
        private bool _updating;

        public ColorPicker()
        {
            var panel = new StackPanel();
            foreach (var slider in new[] { _red, _green, _blue })
            {
                slider.ValueChanged += (sender, e) =>
                {
                    if (!_updating)
                        Color = Color.FromArgb(Color.A, (byte)_red.Value, (byte)_green.Value, (byte)_blue.Value);
                };
                panel.Children.Add(slider);
            }
            Content = panel;
        }

        public event RoutedPropertyChangedEventHandler<Color> ColorChanged;

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        private static void ColorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ColorPicker)d;
            var color = (Color)e.NewValue;
            picker._updating = true;
            picker._red.Value = color.R;
            picker._green.Value = color.G;
            picker._blue.Value = color.B;
            picker._updating = false;
            picker.ColorChanged?.Invoke(picker, new RoutedPropertyChangedEventArgs<Color>((Color)e.OldValue, color));
        }
    }

    public class ComboBoxPopup : Popup
    {
        private static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register(nameof(Background), typeof(Brush), typeof(ComboBoxPopup), new PropertyMetadata(null));

        public Brush Background
        {
            get => (Brush)GetValue(BackgroundProperty);
            set => SetValue(BackgroundProperty, value);
        }
    }
}
