/*
 * Code-behind for a compiled XAML page, whose constructor only loads the markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pulse.Views
{
        [XamlCompilation(XamlCompilationOptions.Compile)]
        public partial class TestView : ContentPage
        {
                public TestView()
                {
                        InitializeComponent();
                }
        }
}
