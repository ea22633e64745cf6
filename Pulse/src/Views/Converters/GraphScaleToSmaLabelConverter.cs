/*
 * Maps a graph scale to the label text for its simple moving average, for use in one-way bindings;
 * converting back throws.
 */
using Pulse.Models;

using System;

using Xamarin.Forms;

namespace Pulse.Views.Converters
{
    internal class GraphScaleToSmaLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Enum.ToObject lets a bound integral value map onto GraphScale as well, while a null
            // value throws here.
            switch ((GraphScale)Enum.ToObject(typeof(GraphScale), value))
            {
                case GraphScale.Hour:
                    return "10 minute SMA";
                case GraphScale.Day:
                    return "4 hour SMA";
                case GraphScale.Week:
                    return "1 day SMA";
                case GraphScale.Month:
                    return "7 day SMA";
                case GraphScale.Year:
                    return "30 day SMA";
            }

            // A value outside the five named scales yields an empty label rather than an error.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
