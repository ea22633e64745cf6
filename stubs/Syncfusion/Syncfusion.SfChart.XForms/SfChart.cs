// Stand-in for Syncfusion.SfChart.XForms.SfChart and the axes, series, behaviour and indicator types
// the client uses (Syncfusion.SfChart.XForms.dll), which no registry here serves. It holds the chart's
// parts and passes its BindingContext on to them, so their bindings resolve; it draws nothing.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public enum ZoomMode
    {
        X,
        Y,
        XY
    }

    public class ChartAxisLabelStyle : BindableObject
    {
    }

    public abstract class ChartAxis : BindableObject
    {
        public static readonly BindableProperty IsVisibleProperty =
            BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(ChartAxis), true);

        public static readonly BindableProperty ShowMajorGridLinesProperty =
            BindableProperty.Create(nameof(ShowMajorGridLines), typeof(bool), typeof(ChartAxis), true);

        public static readonly BindableProperty LabelStyleProperty =
            BindableProperty.Create(nameof(LabelStyle), typeof(ChartAxisLabelStyle), typeof(ChartAxis), null);

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool ShowMajorGridLines { get => (bool)GetValue(ShowMajorGridLinesProperty); set => SetValue(ShowMajorGridLinesProperty, value); }
        public ChartAxisLabelStyle LabelStyle { get => (ChartAxisLabelStyle)GetValue(LabelStyleProperty); set => SetValue(LabelStyleProperty, value); }
    }

    public class DateTimeAxis : ChartAxis
    {
        public static readonly BindableProperty MinimumProperty =
            BindableProperty.Create(nameof(Minimum), typeof(DateTime?), typeof(DateTimeAxis), null);

        public static readonly BindableProperty MaximumProperty =
            BindableProperty.Create(nameof(Maximum), typeof(DateTime?), typeof(DateTimeAxis), null);

        public DateTime? Minimum { get => (DateTime?)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public DateTime? Maximum { get => (DateTime?)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    }

    public class NumericalAxis : ChartAxis
    {
        public static readonly BindableProperty MinimumProperty =
            BindableProperty.Create(nameof(Minimum), typeof(double?), typeof(NumericalAxis), null);

        public static readonly BindableProperty MaximumProperty =
            BindableProperty.Create(nameof(Maximum), typeof(double?), typeof(NumericalAxis), null);

        public static readonly BindableProperty IntervalProperty =
            BindableProperty.Create(nameof(Interval), typeof(double?), typeof(NumericalAxis), null);

        public double? Minimum { get => (double?)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double? Maximum { get => (double?)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public double? Interval { get => (double?)GetValue(IntervalProperty); set => SetValue(IntervalProperty, value); }
    }

    public abstract class ChartSeries : BindableObject
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ChartSeries), null);

        public static readonly BindableProperty XBindingPathProperty =
            BindableProperty.Create(nameof(XBindingPath), typeof(string), typeof(ChartSeries), null);

        public static readonly BindableProperty YBindingPathProperty =
            BindableProperty.Create(nameof(YBindingPath), typeof(string), typeof(ChartSeries), null);

        public static readonly BindableProperty ColorProperty =
            BindableProperty.Create(nameof(Color), typeof(Color), typeof(ChartSeries), Color.Default);

        public static readonly BindableProperty StrokeWidthProperty =
            BindableProperty.Create(nameof(StrokeWidth), typeof(double), typeof(ChartSeries), 1d);

        public static readonly BindableProperty IsVisibleProperty =
            BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(ChartSeries), true);

        public static readonly BindableProperty LabelProperty =
            BindableProperty.Create(nameof(Label), typeof(string), typeof(ChartSeries), string.Empty);

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public string XBindingPath { get => (string)GetValue(XBindingPathProperty); set => SetValue(XBindingPathProperty, value); }
        public string YBindingPath { get => (string)GetValue(YBindingPathProperty); set => SetValue(YBindingPathProperty, value); }
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
        public double StrokeWidth { get => (double)GetValue(StrokeWidthProperty); set => SetValue(StrokeWidthProperty, value); }
        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    }

    public class AreaSeries : ChartSeries
    {
        public static readonly BindableProperty StrokeColorProperty =
            BindableProperty.Create(nameof(StrokeColor), typeof(Color), typeof(AreaSeries), Color.Default);

        public Color StrokeColor { get => (Color)GetValue(StrokeColorProperty); set => SetValue(StrokeColorProperty, value); }
    }

    public class FastLineSeries : ChartSeries
    {
    }

    public abstract class ChartBehavior : BindableObject
    {
    }

    public class ChartZoomPanBehavior : ChartBehavior
    {
        /// <summary>
        /// ZoomMode is stored but never read, and no zooming or panning happens here, while in
        /// Syncfusion it sets the directions in which the chart zooms.
        /// </summary>
        public ZoomMode ZoomMode { get; set; } = ZoomMode.XY;
    }

    public abstract class ChartTechnicalIndicator : BindableObject
    {
        public bool IsVisible { get; set; } = true;
    }

    public class SimpleMovingAverageIndicator : ChartTechnicalIndicator
    {
        /// <summary>
        /// Period is never read and no average is computed, while in Syncfusion it sets how many
        /// points each moving-average value spans.
        /// </summary>
        public int Period { get; set; } = 14;
    }

    /// <summary>
    /// Nothing here draws axes, series or indicators, unlike the Syncfusion chart, which renders
    /// them; this one only hands its BindingContext to its parts.
    /// </summary>
    public class SfChart : View
    {
        public static readonly BindableProperty ChartPaddingProperty =
            BindableProperty.Create(nameof(ChartPadding), typeof(Thickness), typeof(SfChart), default(Thickness));

        public static readonly BindableProperty PrimaryAxisProperty =
            BindableProperty.Create(nameof(PrimaryAxis), typeof(ChartAxis), typeof(SfChart), null,
                propertyChanged: (b, o, n) => ((SfChart)b).Adopt(n));

        public static readonly BindableProperty SecondaryAxisProperty =
            BindableProperty.Create(nameof(SecondaryAxis), typeof(ChartAxis), typeof(SfChart), null,
                propertyChanged: (b, o, n) => ((SfChart)b).Adopt(n));

        public SfChart()
        {
            Series.CollectionChanged += Parts_CollectionChanged;
            ChartBehaviors.CollectionChanged += Parts_CollectionChanged;
            TechnicalIndicators.CollectionChanged += Parts_CollectionChanged;
        }

        public Thickness ChartPadding { get => (Thickness)GetValue(ChartPaddingProperty); set => SetValue(ChartPaddingProperty, value); }
        public ChartAxis PrimaryAxis { get => (ChartAxis)GetValue(PrimaryAxisProperty); set => SetValue(PrimaryAxisProperty, value); }
        public ChartAxis SecondaryAxis { get => (ChartAxis)GetValue(SecondaryAxisProperty); set => SetValue(SecondaryAxisProperty, value); }

        public ObservableCollection<ChartSeries> Series { get; } = new ObservableCollection<ChartSeries>();
        public ObservableCollection<ChartBehavior> ChartBehaviors { get; } = new ObservableCollection<ChartBehavior>();
        public ObservableCollection<ChartTechnicalIndicator> TechnicalIndicators { get; } = new ObservableCollection<ChartTechnicalIndicator>();

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            Adopt(PrimaryAxis);
            Adopt(SecondaryAxis);
            foreach (var part in Series) Adopt(part);
            foreach (var part in ChartBehaviors) Adopt(part);
            foreach (var part in TechnicalIndicators) Adopt(part);
        }

        private void Parts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var part in e.NewItems ?? new object[0])
            {
                Adopt(part);
            }
        }

        private void Adopt(object part)
        {
            if (part is BindableObject bindable)
            {
                SetInheritedBindingContext(bindable, BindingContext);
            }
        }
    }
}
