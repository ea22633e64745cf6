// Stand-in for Xamarin.Essentials.Preferences on the stand-in platform: the device's key/value
// preferences, kept for the life of the host process.
using System.Collections.Concurrent;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        private static readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();

        public static string Get(string key, string defaultValue) => _values.TryGetValue(key, out var value) ? value : defaultValue;

        public static void Set(string key, string value) => _values[key] = value;
    }
}
