// Stand-in for Xamarin.Essentials.AppInfo on the stand-in platform. On a phone it reads the app
// package (Android versionName/versionCode, iOS CFBundleShortVersionString/CFBundleVersion); here the
// package is the host program, so it reads the host assembly's version: 1.0.1 gives "1.0" and "1".
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        private static System.Version Version => (Assembly.GetEntryAssembly()?.GetName().Version) ?? new System.Version(0, 0, 0);

        public static string VersionString => $"{Version.Major}.{Version.Minor}";

        public static string BuildString => System.Math.Max(Version.Build, 0).ToString();
    }
}
