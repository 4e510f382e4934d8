using System;
using System.Globalization;
using System.Windows.Data;

namespace FlowVision.Views.Dialogs
{
    /// <summary>
    /// Shows a BASIS-1 flow averaging slider step (0 to 10) as milliseconds, 250 ms per step.
    /// </summary>
    public class IntToFlowAverageMSConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return $"{System.Convert.ToInt32(value, culture) * 250} ms";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
