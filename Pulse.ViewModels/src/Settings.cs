using Xamarin.Essentials;

namespace Pulse
{
    /// <summary>
    /// The user's settings, kept across restarts in the device's preferences. Values are never
    /// null, since callers trim them.
    /// </summary>
    public class Settings
    {
        public static Settings Current { get; } = new Settings();

        public string Username
        {
            get => Preferences.Get(nameof(Username), string.Empty);
            set => Preferences.Set(nameof(Username), value ?? string.Empty);
        }

        public string CurrentAuthToken
        {
            get => Preferences.Get(nameof(CurrentAuthToken), string.Empty);
            set => Preferences.Set(nameof(CurrentAuthToken), value ?? string.Empty);
        }
    }
}
