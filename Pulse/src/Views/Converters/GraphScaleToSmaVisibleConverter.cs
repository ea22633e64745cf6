/*
 * Maps a graph scale to whether its simple moving average should be shown: true for day, week,
 * month and year, false for hour or any other value, as a one-way binding value.
 */
using Pulse.Models;

using System;

using Xamarin.Forms;

namespace Pulse.Views.Converters
{
    internal class GraphScaleToSmaVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Matches the trigger: only the hour scale hides the average.
            switch ((GraphScale)Enum.ToObject(typeof(GraphScale), value))
            {
                case GraphScale.Hour:
                    return false;
                // These four scales share one result, and each has its own label in the label
                // converter, so Week shows "1 day SMA".
                case GraphScale.Day:
                case GraphScale.Week:
                case GraphScale.Month:
                case GraphScale.Year:
                    return true;
            }

            // Unknown scales hide the average.
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
