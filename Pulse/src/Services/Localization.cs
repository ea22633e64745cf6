using System.Windows;

namespace Pulse.Services;

public static class Localization
{
    public static string Get(string key) => Application.Current?.TryFindResource(key) as string ?? key;

    public static string Get(string key, string fallback)
        => Application.Current?.TryFindResource(key) as string ?? fallback;

    public static void Apply(string language)
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        var merged = app.Resources.MergedDictionaries;
        var existingIndex = merged
            .Select((dictionary, position) => (dictionary, position))
            .FirstOrDefault(item => item.dictionary.Source?.OriginalString.Contains("Strings.", StringComparison.Ordinal) == true)
            .position;

        var replacement = new ResourceDictionary
        {
            Source = new Uri(language == "ko" ? "Themes/Strings.ko.xaml" : "Themes/Strings.en.xaml", UriKind.Relative)
        };
        if (merged.FirstOrDefault(dictionary => dictionary.Source?.OriginalString.Contains("Strings.", StringComparison.Ordinal) == true) is not null)
        {
            merged[existingIndex] = replacement;
        }
        else
        {
            merged.Add(replacement);
        }
    }
}
