using System.Globalization;
using System.Resources;

namespace Pulse.Resources
{
    /// <summary>
    /// The app's strings, read from AppResources.resx for the current UI culture.
    /// </summary>
    public class AppResources
    {
        private static ResourceManager _resourceManager;

        public static ResourceManager ResourceManager =>
            _resourceManager ?? (_resourceManager = new ResourceManager("Pulse.Resources.AppResources", typeof(AppResources).Assembly));

        /// <summary>
        /// Overrides the current UI culture for these strings when set.
        /// </summary>
        public static CultureInfo Culture { get; set; }

        public static string LoginView_Username => ResourceManager.GetString(nameof(LoginView_Username), Culture);
        public static string LoginView_Password => ResourceManager.GetString(nameof(LoginView_Password), Culture);
        public static string LoginView_Login => ResourceManager.GetString(nameof(LoginView_Login), Culture);
        public static string MainView_ChangePassword => ResourceManager.GetString(nameof(MainView_ChangePassword), Culture);
        public static string MainView_LogOut => ResourceManager.GetString(nameof(MainView_LogOut), Culture);
        public static string MainView_AboutPulse => ResourceManager.GetString(nameof(MainView_AboutPulse), Culture);
        public static string MainView_Favourites => ResourceManager.GetString(nameof(MainView_Favourites), Culture);
        public static string MainView_All => ResourceManager.GetString(nameof(MainView_All), Culture);
        public static string AboutView_Show => ResourceManager.GetString(nameof(AboutView_Show), Culture);
        public static string AboutView_Hide => ResourceManager.GetString(nameof(AboutView_Hide), Culture);
        public static string ChangePasswordView_CurrentPassword => ResourceManager.GetString(nameof(ChangePasswordView_CurrentPassword), Culture);
        public static string ChangePasswordView_NewPassword => ResourceManager.GetString(nameof(ChangePasswordView_NewPassword), Culture);
        public static string ChangePasswordView_ConfirmPassword => ResourceManager.GetString(nameof(ChangePasswordView_ConfirmPassword), Culture);
        public static string ChangePasswordView_ChangePassword => ResourceManager.GetString(nameof(ChangePasswordView_ChangePassword), Culture);
    }
}
