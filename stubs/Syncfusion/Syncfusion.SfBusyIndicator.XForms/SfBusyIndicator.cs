// Stand-in for Syncfusion.SfBusyIndicator.XForms.SfBusyIndicator (Syncfusion.SfBusyIndicator.XForms.dll),
// which no registry here serves. It shows an ActivityIndicator, and is visible only while IsBusy.
using Xamarin.Forms;

namespace Syncfusion.SfBusyIndicator.XForms
{
    public enum AnimationTypes
    {
        Globe,
        SlicedCircle
    }

    public class SfBusyIndicator : ContentView
    {
        public static readonly BindableProperty AnimationTypeProperty =
            BindableProperty.Create(nameof(AnimationType), typeof(AnimationTypes), typeof(SfBusyIndicator), AnimationTypes.Globe);

        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(SfBusyIndicator), Color.Default);

        public static readonly BindableProperty IsBusyProperty =
            BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(SfBusyIndicator), false,
                propertyChanged: (b, o, n) => ((SfBusyIndicator)b).IsVisible = (bool)n);

        public SfBusyIndicator()
        {
            // AnimationType is ignored: this always shows the platform ActivityIndicator, while
            // Syncfusion draws the chosen animation type.
            var indicator = new ActivityIndicator { IsRunning = true };
            indicator.SetBinding(ActivityIndicator.ColorProperty, new Binding(nameof(TextColor), source: this));
            Content = indicator;
            IsVisible = false;
        }

        public AnimationTypes AnimationType { get => (AnimationTypes)GetValue(AnimationTypeProperty); set => SetValue(AnimationTypeProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
    }
}
