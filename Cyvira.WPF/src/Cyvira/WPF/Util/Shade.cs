/*
 * XAML markup extension that yields the brush's color passed through WPFUtil.Shade with Weight.
 */
using System.Windows.Markup;
using System.Windows.Media;

namespace Cyvira.WPF.Util
{
    public class Shade : MarkupExtension
    {
        public SolidColorBrush Brush { get; set; }
        public double Weight { get; set; } = 1;

        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            // A missing Brush yields null; the Color? cast lets both branches share one type.
            return Brush?.Color is Color color
                ? (Color?)WPFUtil.Shade(color, Weight)
                : null;
        }
    }
}
