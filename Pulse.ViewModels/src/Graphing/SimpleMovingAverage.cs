using Pulse.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.ViewModels.Graphing
{
    /// <summary>
    /// Fills MachineSpeed.MovingAverage with the mean average speed over a trailing time window,
    /// whose length depends on the scale: 10 minutes for an hour, 4 hours for a day, 1 day for a
    /// week, 7 days for a month and 30 days for a year.
    /// </summary>
    public static class SimpleMovingAverage
    {
        private static TimeSpan Window(GraphScale scale)
        {
            switch (scale)
            {
                case GraphScale.Hour:
                    return TimeSpan.FromMinutes(10);
                case GraphScale.Day:
                    return TimeSpan.FromHours(4);
                case GraphScale.Week:
                    return TimeSpan.FromDays(1);
                case GraphScale.Month:
                    return TimeSpan.FromDays(7);
                default:
                    return TimeSpan.FromDays(30);
            }
        }

        /// <summary>
        /// Each sample's average covers the samples after (its time - window) up to and including
        /// its own time, whatever the list's order.
        /// </summary>
        public static void Calculate(List<MachineSpeed> speeds, GraphScale scale)
        {
            var window = Window(scale);
            var ordered = speeds.OrderBy(s => s.DateTime).ToList();
            long sum = 0;
            int first = 0;
            for (int last = 0; last < ordered.Count; last++)
            {
                sum += ordered[last].AverageSpeed;
                while (ordered[first].DateTime <= ordered[last].DateTime - window)
                {
                    sum -= ordered[first].AverageSpeed;
                    first++;
                }
                ordered[last].MovingAverage = (int)Math.Round((double)sum / (last - first + 1));
            }
        }
    }
}
