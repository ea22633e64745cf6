using Pulse.ViewModels.Base;
using System.IO;
using System.Windows.Input;
using Xamarin.Forms;

namespace Pulse.ViewModels.Licenses
{
    /// <summary>
    /// One entry of the About page's list; its notice is hidden until the user shows it.
    /// </summary>
    public class ThirdPartyLibrary : BaseViewModel
    {
        public ThirdPartyLibrary()
        {
            ToggleIsShowingCommand = new Command(() => IsShowing = !IsShowing);
        }

        public string Name { get; set; }

        public string Copyright { get; set; }

        public bool HasCopyright => !string.IsNullOrEmpty(Copyright);

        public License License { get; set; }

        public string LicenseText
        {
            get
            {
                // The resource name comes from License's string form, so every License needs an
                // embedded "Pulse.ViewModels.Licenses.{License}.txt". The text is read again on
                // every get.
                using (var stream = typeof(ThirdPartyLibrary).Assembly.GetManifestResourceStream($"Pulse.ViewModels.Licenses.{License}.txt"))
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private bool _isShowing;
        public bool IsShowing { get => _isShowing; set => SetProperty(ref _isShowing, value); }

        public ICommand ToggleIsShowingCommand { get; }
    }
}
