/*
 * Toolbar button showing an icon plus an accent "!" badge that is visible only while a newer
 * release is available. It follows AppUpdates.Changed only while loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace RenteVan.Desktop;
public sealed class UpdateButton : Button {
    /// <summary>
    /// The negative margins move the badge up and to the right of the icon.
    /// </summary>
    readonly TextBlock badge = new() { Text="!", FontFamily=new FontFamily("Segoe UI"), FontSize=10, FontWeight=FontWeights.Bold, HorizontalAlignment=HorizontalAlignment.Right, VerticalAlignment=VerticalAlignment.Top, Margin=new Thickness(12,-6,-5,0) };
    public UpdateButton() {
        Grid g = new();
        g.Children.Add(new TextBlock { Text="\uE896", FontFamily=new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize=12 });
        // A resource reference, so the badge colour follows later changes to AccentBrush.
        badge.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        g.Children.Add(badge);
        Content = g;
        ToolTip = "Downloads and updates";
        System.Windows.Automation.AutomationProperties.SetName(this, "Downloads and updates");
        // Subscribing only while loaded keeps the static event from holding an unloaded button;
        // the immediate refresh picks up changes missed while detached.
        Loaded += (_, _) => { AppUpdates.Changed += Refresh; Refresh(); };
        Unloaded += (_, _) => AppUpdates.Changed -= Refresh;
    }
    void Refresh() => badge.Visibility = AppUpdates.Available == null ? Visibility.Collapsed : Visibility.Visible;
}
