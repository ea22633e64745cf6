using Pulse.Models;

using System;

using Xamarin.Forms;

namespace Pulse.Views.Converters
{
    internal class GraphScaleToSmaVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Matches the trigger: only the ten-minute scale hides the average.
            switch ((GraphScale)Enum.ToObject(typeof(GraphScale), value))
            {
                case GraphScale.TenMinutes:
                    return false;
                case GraphScale.FourHours:
                case GraphScale.OneDay:
                case GraphScale.SevenDays:
                case GraphScale.OneMonth:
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
