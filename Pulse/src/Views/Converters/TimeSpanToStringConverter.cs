/*
 * Formats a time span as whole hours and two-digit minutes, first raising any span shorter than
 * MinimumMinutes up to that minimum.
 */
using System;

using Xamarin.Forms;

namespace Pulse.Views.Converters
{
    internal class TimeSpanToStringConverter : IValueConverter
    {
        public int MinimumMinutes { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var time = (TimeSpan)value;
            if (time.TotalMinutes < this.MinimumMinutes)
            {
                time = TimeSpan.FromMinutes(this.MinimumMinutes);
            }

            // Flooring TotalHours lets spans longer than a day keep counting, so 1 day 2 h 5 min
            // renders as 26, separator, 05.
            return string.Format("{0}{1}{2:D2}", Math.Floor(time.TotalHours), culture.DateTimeFormat.TimeSeparator, time.Minutes);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
