using Xamarin.Essentials;

namespace Pulse
{
    /// <summary>
    /// Where settings are kept. The default keeps them in the device's preferences; a host
    /// without a device sets its own.
    /// </summary>
    public interface ISettingsStore
    {
        string Get(string key);
        void Set(string key, string value);
    }

    /// <summary>
    /// The user's settings, kept across restarts. Values are never null, since callers trim them.
    /// </summary>
    public class Settings
    {
        private class PreferencesStore : ISettingsStore
        {
            public string Get(string key) => Preferences.Get(key, string.Empty);
            public void Set(string key, string value) => Preferences.Set(key, value);
        }

        public static Settings Current { get; } = new Settings();

        public static ISettingsStore Store { get; set; } = new PreferencesStore();

        public string Username
        {
            get => Store.Get(nameof(Username)) ?? string.Empty;
            set => Store.Set(nameof(Username), value ?? string.Empty);
        }

        public string CurrentAuthToken
        {
            get => Store.Get(nameof(CurrentAuthToken)) ?? string.Empty;
            set => Store.Set(nameof(CurrentAuthToken), value ?? string.Empty);
        }
    }
}
