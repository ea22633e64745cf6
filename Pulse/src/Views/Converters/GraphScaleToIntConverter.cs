using Pulse.Models;

using System;

using Xamarin.Forms;

namespace Pulse.Views.Converters
{
    internal class GraphScaleToIntConverter : IValueConverter
    {
        /// <summary>
        /// A segment's index is its scale's value, since the segments are made in enum order.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (int)(GraphScale)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (GraphScale)(int)value;
        }
    }
}
