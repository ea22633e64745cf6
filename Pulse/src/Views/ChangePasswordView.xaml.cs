/*
 * Code-behind for a XAML page whose constructor only builds its layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pulse.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangePasswordView : ContentPage
    {
        public ChangePasswordView()
        {
            // Creates the elements declared in XAML, which stay unset until this runs.
            InitializeComponent();
        }
    }
}
