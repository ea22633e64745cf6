/*
 * Aligns the logo horizontally by resizing two padding columns around it from a bindable alignment
 * value. Setting the bindable property triggers the changed callback, which passes the new value
 * to the CLR setter to store it and set the column widths.
 */
namespace Pulse.Views.ContentViews
{
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;

	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LogoView : ContentView
	{
		public static readonly BindableProperty LogoAlignmentProperty =
			BindableProperty.Create("LogoAlignment", typeof(TextAlignment), typeof(LogoView),
									TextAlignment.Start, BindingMode.OneWay, propertyChanged: LogoAlignmentChanged);

		private TextAlignment _logoAlignment;

		public LogoView() => InitializeComponent();

		public TextAlignment LogoAlignment
		{
			get => _logoAlignment;
			set
			{
				_logoAlignment = value;

				switch (value)
				{
					// Two equal star columns split the spare width, centring the logo.
					case TextAlignment.Center:
						LeftPaddingColumn.Width = GridLength.Star;
						RightPaddingColumn.Width = GridLength.Star;
					break;

					// All spare width goes left, pushing the logo to the right edge.
					case TextAlignment.End:
						LeftPaddingColumn.Width = GridLength.Star;
						RightPaddingColumn.Width = new GridLength(0);
					break;

					// Start and any other value get a fixed 10-unit left inset, with spare width
					// on the right.
					default:
						LeftPaddingColumn.Width = new GridLength(10);
						RightPaddingColumn.Width = GridLength.Star;
					break;
				}
			}
		}

		private static void LogoAlignmentChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var logoView = (LogoView) bindable;
			logoView.LogoAlignment = (TextAlignment) newValue;
		}
	}
}
