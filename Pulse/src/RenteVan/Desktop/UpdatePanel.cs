/*
 * Builds the update flyout in code: status text, release highlights, expandable full notes, a
 * progress bar, the automatic-check option and the check and install buttons. RefreshCore copies
 * the shared AppUpdates state into these controls. It runs once at construction and again on every
 * Changed while the panel is loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
namespace RenteVan.Desktop;
public sealed class UpdatePanel : StackPanel {
    /// <summary>
    /// With no owner, the install click finds the containing window at click time.
    /// </summary>
    public UpdatePanel() : this(null) { }
    internal UpdatePanel(Window? owner) {
        Children.Add(new TextBlock { Text = "Updates", FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,12) });
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) };
        Children.Add(status);
        TextBlock highlights = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) }, notes = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,10,0,12) };
        Children.Add(highlights);
        Expander details = new() { Header = "All changes and fixes", Content = notes, Margin = new Thickness(0,0,0,12) };
        Children.Add(details);
        ProgressBar bar = new() { Minimum = 0, Maximum = 1, Height = 5, Margin = new Thickness(0,0,0,14) };
        bar.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
        bar.SetResourceReference(Control.BackgroundProperty, "FieldBrush");
        Children.Add(bar);
        // IsChecked is set before the handlers are attached, so building the panel does not
        // trigger a save.
        CheckBox automatic = new() { Content = "Check on every launch", IsChecked = AppUpdates.Automatic, Margin = new Thickness(0,0,0,14) };
        Children.Add(automatic);
        automatic.Checked += (_, _) => AppUpdates.Automatic = true;
        automatic.Unchecked += (_, _) => AppUpdates.Automatic = false;
        WrapPanel buttons = new();
        Children.Add(buttons);
        Button check = new() { Content = "Check now", Margin = new Thickness(0,0,10,8) }, install = new() { Margin = new Thickness(0,0,0,8) };
        buttons.Children.Add(check); buttons.Children.Add(install);
        check.Click += async (_, _) => await AppUpdates.Check();
        // The owner is resolved when clicked, so a panel with no owner needs a containing window
        // by then.
        install.Click += async (_, _) => await AppUpdates.Install(owner ?? Window.GetWindow(this)!);
        void RefreshCore() {
            status.Text = AppUpdates.Status;
            check.IsEnabled = !AppUpdates.Busy;
            // No ready file offers a download. A ready file offers an in-place restart only when
            // this install matches the registry entry and the release's protocol is at least 1;
            // otherwise it offers the setup program. A null Available makes the protocol test
            // false.
            install.Content = AppUpdates.ReadyFile == null ? "Download update" : AppUpdates.CanRestartInPlace && AppUpdates.Available?.UpdateProtocol >= 1 ? "Restart and update" : "Open setup";
            // Install stays disabled during a check and whenever no newer release is known.
            install.IsEnabled = !AppUpdates.Busy && AppUpdates.Available != null;
            highlights.Text = AppUpdates.DisplayNotes(AppUpdates.Available?.Highlights ?? "");
            highlights.Visibility = string.IsNullOrWhiteSpace(highlights.Text) ? Visibility.Collapsed : Visibility.Visible;
            notes.Text = AppUpdates.DisplayNotes(AppUpdates.Available?.Notes ?? "");
            details.Visibility = string.IsNullOrWhiteSpace(notes.Text) ? Visibility.Collapsed : Visibility.Visible;
            bar.Value = AppUpdates.Progress;
            // A progress of 0 hides the bar.
            bar.Visibility = AppUpdates.Progress > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        // One delegate instance is used to subscribe and unsubscribe.
        Action Refresh = RefreshCore;
        Loaded += (_, _) => { AppUpdates.Changed += Refresh; Refresh(); };
        Unloaded += (_, _) => AppUpdates.Changed -= Refresh;
        // Fills the controls immediately, so they show the current state before the panel is
        // loaded.
        RefreshCore();
    }
}
