/*
 * Code-behind for an about page whose content is defined in build-time-compiled XAML.
 */
using Pulse.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pulse.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutView : ContentPage
    {
        public AboutView()
        {
            // Builds the XAML-defined controls; without this call the page stays empty.
            InitializeComponent();
        }
    }
}
