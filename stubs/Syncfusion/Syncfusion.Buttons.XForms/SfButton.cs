// Stand-in for Syncfusion.XForms.Buttons.SfButton (Syncfusion.Buttons.XForms.dll), which no registry
// here serves: a Xamarin.Forms Button (Text, TextColor, ImageSource, Clicked) with the extra layout
// properties the client sets.
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    public enum Alignment
    {
        Start,
        Top,
        End,
        Bottom
    }

    public class SfButton : Button
    {
        public static readonly BindableProperty ImageAlignmentProperty =
            BindableProperty.Create(nameof(ImageAlignment), typeof(Alignment), typeof(SfButton), Alignment.Start);

        public static readonly BindableProperty HorizontalTextAlignmentProperty =
            BindableProperty.Create(nameof(HorizontalTextAlignment), typeof(TextAlignment), typeof(SfButton), TextAlignment.Center);

        public static readonly BindableProperty VerticalTextAlignmentProperty =
            BindableProperty.Create(nameof(VerticalTextAlignment), typeof(TextAlignment), typeof(SfButton), TextAlignment.Center);

        public static readonly BindableProperty ShowIconProperty =
            BindableProperty.Create(nameof(ShowIcon), typeof(bool), typeof(SfButton), false);

        /// <summary>
        /// These four properties are only stored and nothing here reads them, so unlike
        /// Syncfusion's button they do not move the image or text or hide the icon.
        /// </summary>
        public Alignment ImageAlignment { get => (Alignment)GetValue(ImageAlignmentProperty); set => SetValue(ImageAlignmentProperty, value); }
        public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
        public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
        public bool ShowIcon { get => (bool)GetValue(ShowIconProperty); set => SetValue(ShowIconProperty, value); }
    }
}
