using System;

using Xamarin.Forms;

namespace Pulse.Views.Converters
{
    internal class IntToDoubleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // For double-typed targets such as a chart axis bound to an int speed.
            return System.Convert.ToDouble(value, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return System.Convert.ToInt32(value, culture);
        }
    }
}
