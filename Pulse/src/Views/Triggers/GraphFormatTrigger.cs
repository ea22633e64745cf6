/*
 * When fired on a chart, sets the date-time axis window and the moving-average indicators to match
 * the configured Scale. Invoke chooses a time range, a visibility and a period for each scale.
 * ConfigureGraph then writes these to the chart's primary axis and to every
 * SimpleMovingAverageIndicator in its technical indicators.
 */
using Pulse.Models;
using Syncfusion.DataSource.Extensions;
using Syncfusion.SfChart.XForms;
using System;
using System.Linq;

using Xamarin.Forms;

namespace Pulse.Views.Triggers
{
    internal class GraphFormatTrigger : TriggerAction<SfChart>
    {
        protected override void Invoke(SfChart sender)
         {
            switch (this.Scale)
            {
                case GraphScale.Hour:
                    // Hour scale shows the last hour with the average hidden; its period of
                    // 10 is kept in place for later scales.
                    this.ConfigureGraph(sender, DateTime.Now.AddHours(-1), DateTime.Now, false, 10);
                    break;
                case GraphScale.Day:
                    // From Day upward, each range starts a little before the nominal span: 5
                    // minutes here, 30 minutes for Week, 2 hours for Month.
                    this.ConfigureGraph(sender, DateTime.Now.AddMinutes(-5).AddDays(-1), DateTime.Now, true, 84);
                    break;
                case GraphScale.Week:
                    this.ConfigureGraph(sender, DateTime.Now.AddMinutes(-30).AddDays(-7), DateTime.Now, true, 84);
                    break;
                case GraphScale.Month:
                    this.ConfigureGraph(sender, DateTime.Now.AddHours(-2).AddDays(-30), DateTime.Now, true, 84);
                    break;
                case GraphScale.Year:
                    // The year range starts at midnight 365 days back, not at the current time of
                    // day.
                    this.ConfigureGraph(sender, DateTime.Today.AddDays(-365), DateTime.Now, true, 30);
                    break;
                default:
                    // Unknown scales clear both axis limits and hide the average.
                    this.ConfigureGraph(sender, null, null, false, 10);
                    break;
            }
        }

        private void ConfigureGraph(SfChart chart, DateTime? axisMinimum, DateTime? axisMaximum, bool technicalVisible, int technicalPeriod)
        {
            var primaryAxis = chart.PrimaryAxis as DateTimeAxis;
            // Limits are applied only when the axis is a DateTimeAxis, and the indicators are
            // updated either way.
            if (primaryAxis != null)
            {
                primaryAxis.Minimum = axisMinimum;
                primaryAxis.Maximum = axisMaximum;
            }

            chart.TechnicalIndicators.OfType<SimpleMovingAverageIndicator>().ForEach(x =>
            {
                x.Period = technicalPeriod;
                x.IsVisible = technicalVisible;
            });
        }

        public GraphScale Scale { get; set; }
    }
}
