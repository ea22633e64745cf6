/*
 * Tracks whether a newer signed release exists, holds the shared update state the UI reads, and
 * persists the user's automatic-check choice. Start schedules one automatic Check after the owner
 * window loads. Check reads the feed address and signing certificate from embedded resources,
 * fetches and verifies the release record, and decides whether it is newer than the running
 * assembly. Every state change raises Changed so buttons and panels can redraw. VerifyPanel swaps
 * in a fixed release, lays out the real flyout, checks its geometry and font, saves a PNG, then
 * restores the earlier state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using RenteVan.Updates;
using Microsoft.Win32;
namespace RenteVan.Desktop;
static partial class AppUpdates {
    internal static readonly string Name = Assembly.GetExecutingAssembly().GetName().Name!;
    internal static readonly Version Version = Assembly.GetExecutingAssembly().GetName().Version!;
    /// <summary>
    /// Settings live per user under LocalApplicationData, in a folder named after the assembly.
    /// </summary>
    static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name, "Updates");
    static readonly string SettingsPath = Path.Combine(DirectoryPath, "preferences.json");
    /// <summary>
    /// One shared client with a long timeout; Check applies its own 20-second limit through its
    /// token.
    /// </summary>
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Cancelled on application exit, which ends the startup delay and any running check.
    /// </summary>
    static readonly CancellationTokenSource Lifetime = new();
    /// <summary>
    /// One slot: Check takes it with a zero wait, so an overlapping call returns at once instead of
    /// queuing.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1);
    /// <summary>
    /// The record is immutable, so every change replaces this field with a `with` copy.
    /// </summary>
    static Preferences preferences = Load();
    internal static string Status { get; private set; } = $"Version {Version.ToString(3)}";
    internal static ReleaseInfo? Available { get; private set; }
    internal static bool Busy { get; private set; }
    internal static bool CanRestartInPlace {
        get {
            try {
                // True only when the per-user uninstall entry's InstallLocation matches the
                // running folder, ignoring case and one trailing separator. For example,
                // "C:\Apps\X\" and a base directory of "C:\Apps\X\" both become "C:\Apps\X". A
                // missing key or value is not a string and gives false.
                return Registry.GetValue($@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\RenteVan.{Name}", "InstallLocation", null) is string location && string.Equals(Path.GetFullPath(location).TrimEnd(Path.DirectorySeparatorChar), AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            } catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or ArgumentException or IOException) {
                return false;
            }
        }
    }
    internal static double Progress { get; private set; }
    internal static string? ReadyFile { get; private set; }
    internal static event Action? Changed;
    internal static Action? RequestRestart { get; set; }
    internal static bool Automatic {
        get => preferences.Automatic;
        set {
            // The setter saves at once, so a checkbox toggle is written to disk immediately.
            preferences = preferences with { Automatic = value };
            Save();
        }
    }
    static Preferences Load() {
        try {
            // Any failure, such as a missing file or bad JSON, and a literal JSON null all fall
            // back to defaults, which have Automatic on.
            return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath)) ?? new Preferences();
        } catch {
            return new Preferences();
        }
    }
    static void Save() {
        try {
            Directory.CreateDirectory(DirectoryPath);
            // Writing to a temporary file and then moving it over the old one replaces the
            // settings only once the new text is fully written.
            string temp = SettingsPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(preferences));
            File.Move(temp, SettingsPath, true);
        } catch (Exception e) when (e is UnauthorizedAccessException or IOException) {
        }
    }
    sealed record Preferences(bool Automatic = true, DateTime LastCheck = default, string NotifiedVersion = "");
    internal static void Start(Window owner) {
        Application.Current.Exit += (_, _) => Lifetime.Cancel();
        owner.Loaded += async (_, _) => {
            try {
                await Task.Delay(TimeSpan.FromSeconds(2), Lifetime.Token);
                // The two-second delay lets the window finish showing first; an exit during the
                // wait ends quietly.
                if (Automatic) await Check();
            } catch (OperationCanceledException) { }
        };
    }
    internal static async Task Check() {
        // When another check already holds the gate, return with no status change.
        if (!await Gate.WaitAsync(0)) return;
        Busy = true;
        SetStatus("Checking for updates…");
        try {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
            // Linked to Lifetime, so either app exit or 20 seconds cancels every awaited step
            // below.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            Assembly assembly = Assembly.GetExecutingAssembly();
            using Stream channelStream = assembly.GetManifestResourceStream("RenteVan.UpdateChannel.json")!;
            Dictionary<string,string>? channel = await JsonSerializer.DeserializeAsync<Dictionary<string,string>>(channelStream, cancellationToken: timeout.Token);
            // The feed address must exist and pass the HTTPS test; otherwise the check fails with
            // a readable message.
            if (channel == null || !channel.TryGetValue("FeedUrl", out string? url) || !ReleaseUpdates.IsHttps(url)) throw new InvalidDataException("The public update feed is not configured in this build.");
            using Stream certificateStream = assembly.GetManifestResourceStream("RenteVan.Signing.cer")!;
            using MemoryStream certificateBytes = new();
            await certificateStream.CopyToAsync(certificateBytes, timeout.Token);
            using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(certificateBytes.ToArray());
            using RSA publicKey = certificate.GetRSAPublicKey()!;
            // The feed body is read with a limit of 128 × 1024 = 131072 bytes.
            string json = await ReleaseUpdates.ReadBounded(Client, url, 128 * 1024, timeout.Token);
            ReleaseInfo release = ReleaseUpdates.Verify(json, publicKey, Name);
            // A different release version drops any ready download and its progress; the same
            // version keeps them, so a finished download survives a recheck.
            if (Available?.Version != release.Version) {
                ReadyFile = null;
                Progress = 0;
            }
            // Only a release newer than the running version is offered; an equal or older one
            // clears Available.
            Available = ReleaseUpdates.IsNewer(release.Version, Version) ? release : null;
            // LastCheck is recorded only after a successful check.
            preferences = preferences with { LastCheck = DateTime.UtcNow };
            Save();
            SetStatus(Available == null ? "You’re up to date · " + Version.ToString(3) : "Version " + release.Version + " is available.");
        } catch (Exception e) when (e is HttpRequestException or InvalidDataException or IOException or JsonException or System.Security.Cryptography.CryptographicException or FormatException or OperationCanceledException) {
            Available = null;
            SetStatus(e is OperationCanceledException ? "Update check timed out or was cancelled." : "Could not check for updates: " + e.Message);
        } finally {
            Busy = false;
            Gate.Release();
            // Raised again here because Busy changes without a SetStatus call.
            Changed?.Invoke();
        }
    }
    internal static async Task VerifyPanel(Window owner, string output) {
        ReleaseInfo? oldAvailable = Available;
        string oldStatus = Status;
        double oldProgress = Progress;
        Popup? popup = null;
        try {
            // A fixed release with highlights and notes, so every section of the panel is laid
            // out.
            Available = new ReleaseInfo(Name, "99.0.0", "https://example.com/Test.exe", new string('0', 64), 100, "- Fixed window sizing\n- Improved keyboard navigation", "### Major improvements\nUpdates inside the app, with download progress.", 1);
            Progress = .42;
            SetStatus("Downloading update... 42%");
            UpdateButton button = FindUpdateButton(owner) ?? throw new InvalidOperationException("Update command is missing.");
            popup = UpdateFlyout.Open(owner, button);
            // Gives the popup time to open and lay out before it is measured.
            await Task.Delay(150);
            FrameworkElement panel = (FrameworkElement)popup.Child;
            panel.UpdateLayout();
            if (!popup.IsOpen || panel.ActualWidth < 250 || panel.ActualHeight < 100) throw new InvalidOperationException("Update popup did not lay out correctly.");
            Point popupTopLeft = panel.PointToScreen(new Point(0, 0)), popupBottomRight = panel.PointToScreen(new Point(panel.ActualWidth, panel.ActualHeight));
            Point ownerTopLeft = owner.PointToScreen(new Point(0, 0)), ownerBottomRight = owner.PointToScreen(new Point(owner.ActualWidth, owner.ActualHeight));
            // Corners are compared in screen coordinates, with a one-pixel tolerance on the right
            // and bottom edges.
            if (popupTopLeft.X < ownerTopLeft.X || popupTopLeft.Y < ownerTopLeft.Y || popupBottomRight.X > ownerBottomRight.X + 1 || popupBottomRight.Y > ownerBottomRight.Y + 1) throw new InvalidOperationException("Update popup escaped the app window.");
            // Assumes the popup child is a Border holding a ScrollViewer whose content is the
            // UpdatePanel; any other structure throws on the casts.
            TextBlock firstText = ((UpdatePanel)((ContentControl)(ScrollViewer)((Border)panel).Child).Content).Children.OfType<TextBlock>().First();
            if (firstText.FontFamily.Source != "Segoe UI") throw new InvalidOperationException("Update text inherited an icon font.");
            RenderTargetBitmap bitmap = new((int)panel.ActualWidth, (int)panel.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(panel);
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using FileStream outputFile = File.Create(Path.Combine(output, "update-popup.png"));
            encoder.Save(outputFile);
        } finally {
            if (popup != null) popup.IsOpen = false;
            Available = oldAvailable;
            Progress = oldProgress;
            SetStatus(oldStatus);
        }
    }
    internal static string DisplayNotes(string text) =>
        System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(text, @"(?m)^#{1,6}\s+", ""), @"\*\*(.*?)\*\*", "$1");
    static void SetStatus(string text) {
        Status = text;
        Changed?.Invoke();
    }
    internal static UpdateButton? FindUpdateButton(DependencyObject parent) {
        if (parent is UpdateButton found) return found;
        // Depth-first search of the visual tree that returns the first match, including the
        // starting element itself.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++) if (FindUpdateButton(System.Windows.Media.VisualTreeHelper.GetChild(parent, i)) is { } item) return item;
        return null;
    }
}
