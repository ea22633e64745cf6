// Stand-in for the phone's screen and its user: reads what the visible page shows, as lines of text
// (a grid row or a horizontal row on one line), and works its controls as fingers would: typing into
// entries, pressing buttons and icons, tapping labels and list rows, and the back button.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.SfBusyIndicator.XForms;
using Syncfusion.ListView.XForms;
using Syncfusion.SfChart.XForms;
using Syncfusion.XForms.Buttons;
using Xamarin.Forms;

namespace Pulse.Host
{
    public static class Screen
    {
        private static readonly string[] None = new string[0];

        public static Page Visible => Application.Current.MainPage is NavigationPage navigation ? navigation.CurrentPage : Application.Current.MainPage;

        /// <summary>
        /// What the visible page shows, top to bottom.
        /// </summary>
        public static IReadOnlyList<string> Lines() => Lines(Visible).ToList();

        public static IEnumerable<string> Lines(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return None;

            var text = Text(element);
            if (text != null)
                return text.Length == 0 ? None : new[] { text };

            var children = ((IElementController)element).LogicalChildren;
            if (element is Grid grid)
                return children.GroupBy(Grid.GetRow).OrderBy(g => g.Key).SelectMany(row => grid.ColumnDefinitions.Count > 1
                    ? new[] { Join(row.OrderBy(Grid.GetColumn).SelectMany(Lines)) }.Where(l => l.Length != 0)
                    : row.SelectMany(Lines));
            if (element is StackLayout stack && stack.Orientation == StackOrientation.Horizontal)
                return new[] { Join(children.SelectMany(Lines)) }.Where(l => l.Length != 0);
            return children.SelectMany(Lines);
        }

        private static string Join(IEnumerable<string> parts) => string.Join(" | ", parts);

        /// <summary>
        /// The text of a control that shows one thing; null for a layout.
        /// </summary>
        private static string Text(Element element)
        {
            switch (element)
            {
                case Label label:
                    return label.Text ?? label.FormattedText?.ToString() ?? string.Empty;
                case Entry entry:
                    return "[" + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text) + "]";
                case Button button:
                    return "[" + button.Text + (button.IsEnabled ? "]" : "] (disabled)");
                case ImageButton imageButton:
                    return imageButton.Source is FileImageSource icon ? "(" + icon.File + ")" : string.Empty;
                case Image image:
                    return image.Source is FileImageSource file ? "(" + file.File + ")" : string.Empty;
                case SfSegmentedControl segments:
                    return (segments.IsEnabled ? "" : "(disabled) ") + string.Join(" ", (segments.ItemsSource ?? new object[0]).Cast<SfSegmentItem>()
                        .Select((s, i) => i == segments.SelectedIndex ? "<" + s.Text + ">" : s.Text));
                case SfChart chart:
                    var points = chart.Series.Select(s => s.ItemsSource?.Cast<object>().Count() ?? 0).DefaultIfEmpty().Max();
                    return $"(chart of {points} points)";
                case SfBusyIndicator busy:
                    return busy.IsBusy ? "(busy)" : string.Empty;
                case View view when !(view is Layout):
                    return string.Empty;
                default:
                    return null;
            }
        }

        private static IEnumerable<Element> Shown(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                yield break;

            yield return element;
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                foreach (var shown in Shown(child))
                {
                    yield return shown;
                }
            }
        }

        private static T Find<T>(Func<T, bool> match, string what) where T : Element =>
            Shown(Visible).OfType<T>().FirstOrDefault(match)
            ?? throw new InvalidOperationException($"No {what} on {Describe()}");

        /// <summary>
        /// Types into the n-th entry on the page, counting from 0.
        /// </summary>
        public static void Type(int entry, string text)
        {
            var entries = Shown(Visible).OfType<Entry>().ToList();
            if (entry >= entries.Count)
                throw new InvalidOperationException($"No entry {entry} on {Describe()}");
            entries[entry].Text = text;
        }

        public static void Press(string button)
        {
            ((IButtonController)Find<Button>(b => b.Text == button, $"button \"{button}\"")).SendClicked();
        }

        public static void PressIcon(string file)
        {
            ((IButtonController)Find<ImageButton>(b => (b.Source as FileImageSource)?.File == file, "icon " + file)).SendClicked();
        }

        /// <summary>
        /// Taps what shows a line equal to, or starting with, the text and reacts to a tap.
        /// </summary>
        public static void Tap(string text) => Tap(Visible, text);

        /// <summary>
        /// Taps the text within the list row whose first line starts with <paramref name="row"/>.
        /// </summary>
        public static void Tap(string row, string text) =>
            Tap(Find<ListViewItem>(i => Lines(i).FirstOrDefault()?.StartsWith(row) == true, $"row \"{row}\""), text);

        private static void Tap(Element within, string text)
        {
            var view = Shown(within).OfType<View>().FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()
                && Lines(v).Any(l => l == text || l.StartsWith(text + " |")))
                ?? throw new InvalidOperationException($"No \"{text}\" to tap on {Describe()}");
            view.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(view);
        }

        public static void Back()
        {
            ((NavigationPage)Application.Current.MainPage).SendBackButtonPressed();
        }

        /// <summary>
        /// Waits, letting the main loop run, until the condition holds.
        /// </summary>
        public static async Task Until(Func<bool> condition, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("Waited in vain on " + Describe());
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Waits until the page has nothing loading and no control waiting for it.
        /// </summary>
        public static Task Settled() => Until(() => !Lines().Any(l => l.Contains("(busy)") || l.Contains("(disabled)")));

        public static string Describe()
        {
            var page = Visible;
            var lines = Lines(page).Select(l => "  " + (l.Length > 100 ? l.Substring(0, 100).Split('\n')[0] + " ..." : l.Split('\n')[0] + (l.Contains('\n') ? " ..." : "")));
            return $"{page?.GetType().Name}{(string.IsNullOrEmpty(page?.Title) ? "" : " \"" + page.Title + "\"")}:{Environment.NewLine}{string.Join(Environment.NewLine, lines)}";
        }
    }
}
