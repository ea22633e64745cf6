/*
 * Hosts the main window and connects it to the view model, tray, floating window, global hotkeys,
 * theme and point-marker overlays. The constructor builds the view model and theme and wires
 * property-change handlers. Once the native handle exists, OnSourceInitialized adds the message
 * hook and registers hotkeys, whose presses are routed into run, stop, pause and record calls.
 * Buttons reach OnAction through their Tag strings, and HandleAsync turns any thrown exception
 * into a stop followed by an error report. Closing is cancelled on the first pass so that an
 * asynchronous shutdown can finish before a second Close actually ends the window.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Pulse.App.Native;
using Pulse.Core;
using WinForms = System.Windows.Forms;

namespace Pulse.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stays null in smoke-test mode, so every tray call is null-conditional and HideToTray does
    /// nothing there.
    /// </summary>
    private TrayService? tray;
    /// <summary>
    /// Created on first show and cleared by its own Closed handler, so a closed floating window is
    /// rebuilt the next time it is shown.
    /// </summary>
    private FloatingWindow? floating;
    /// <summary>
    /// Built lazily by EnsurePageContent the first time its page is opened.
    /// </summary>
    private WorkbenchView? workbench;
    private SettingsView? settingsView;
    /// <summary>
    /// Set only by ExitFromTray, so OnClosing skips close-to-tray and runs the full shutdown
    /// instead.
    /// </summary>
    private bool exitRequested;
    /// <summary>
    /// True while ApplyShortcutDraft copies gestures into macros and presets, so the
    /// ShortcutsChanged handler does not register hotkeys again halfway through.
    /// </summary>
    private bool applyingShortcuts;
    private HotkeyService? hotkeys;
    /// <summary>
    /// closeReady lets the final Close pass through OnClosing, and closePending stops a second
    /// close request from starting another shutdown while the first is still awaited.
    /// </summary>
    private bool closeReady;
    private bool closePending;
    private readonly ThemeService theme;
    /// <summary>
    /// Size and position of the full layout, saved on entering compact mode. It stays empty until
    /// then, and ApplyLayout falls back to 1260 by 900 in that case.
    /// </summary>
    private Rect fullBounds;
    private bool fullMaximized;
    /// <summary>
    /// Open overlays, one per screen that has points. Each overlay removes itself from this list
    /// when it closes.
    /// </summary>
    private readonly List<MarkerOverlay> markers = [];

    private void InitializeAdvanced()
    {
        // Smoke tests run without a tray icon.
        if (!ViewModel.IsSmokeTest)
            tray = new TrayService(this);

        ViewModel.Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppSettings.ShowFloating))
                UpdateFloating();
        };
        ViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.Status))
                tray?.SetStatus(ViewModel.Status);
            // Markers are closed as soon as a session becomes busy, so they never stay on screen
            // during a run.
            if (e.PropertyName == nameof(MainViewModel.IsBusy) && ViewModel.IsBusy)
                CloseMarkers();
        };
        ViewModel.ShortcutsChanged += () =>
        {
            // Skips re-registration while a draft is being applied, and before hotkeys exist
            // because the handle is not created yet.
            if (applyingShortcuts || hotkeys is null) return;
            try
            {
                if (!hotkeys.TryApply(ViewModel.Settings.Hotkeys, out var error, ViewModel.ExtraShortcuts()))
                    ViewModel.Notice = error;
                // Emergency-stop availability is refreshed even after a failed apply, because a
                // partial registration can change it.
                ViewModel.UpdateEmergencyAvailability(hotkeys.EmergencyStopAvailable);
            }
            catch (ArgumentException error)
            {
                ViewModel.Notice = error.Message;
            }
        };
        // Both events feed the same check, so refreshing follows both minimizing and hiding.
        StateChanged += (_, _) => UpdateRefreshVisibility();
        IsVisibleChanged += (_, _) => UpdateRefreshVisibility();
        if (ViewModel.Settings.ShowFloating && !ViewModel.IsSmokeTest)
            UpdateFloating();
    }

    /// <summary>
    /// Refresh stays on while either the main window is shown and not minimized, or the floating
    /// window is visible.
    /// </summary>
    private void UpdateRefreshVisibility() =>
        ViewModel.SetVisibleRefresh((IsVisible && WindowState != WindowState.Minimized)
            || floating?.IsVisible == true);

    private void EnsurePageContent()
    {
        // Pending edits are committed before any page view is built or told it was navigated to.
        ViewModel.CommitEdit();
        if (ViewModel.IsWorkbench)
        {
            if (workbench is null)
            {
                workbench = new WorkbenchView(this);
                WorkbenchHost.Content = workbench;
            }
            workbench.OnNavigatedTo();
        }
        if (ViewModel.IsSettings)
        {
            if (settingsView is null)
            {
                settingsView = new SettingsView(this);
                SettingsHost.Content = settingsView;
            }
            settingsView.OnNavigatedTo();
        }
    }

    /// <summary>
    /// Setting Page runs the constructor's Page handler, which builds the workbench through
    /// EnsurePageContent, so workbench is expected to exist by the time SelectTab is called.
    /// </summary>
    public void OpenWorkbench(int tab = 0)
    {
        ViewModel.Settings.CompactMode = false;
        ViewModel.Page = "workbench";
        workbench!.SelectTab(tab);
    }

    public void OpenSettings(int tab = 0)
    {
        ViewModel.Settings.CompactMode = false;
        ViewModel.Page = "settings";
        settingsView!.SelectTab(tab);
    }

    public void ApplyShortcutDraft(
        HotkeySettings settings,
        IReadOnlyDictionary<int, ShortcutGesture> extras)
    {
        // Checks every gesture except the one keyed 10, together with all extras, before anything
        // is registered. An invalid set throws here and leaves registration and settings
        // unchanged.
        Pulse.Core.Validation.Shortcuts(settings.Gestures().Where(p => p.Key is not 10).Select(p => p.Value).Concat(extras.Values));
        // When registration fails, availability is updated first and the error is then thrown to
        // the caller. Macros, presets and settings are not touched.
        if (hotkeys is not null && !hotkeys.TryApply(settings, out var error, extras))
        {
            ViewModel.UpdateEmergencyAvailability(hotkeys.EmergencyStopAvailable);
            throw new ArgumentException(error);
        }
        applyingShortcuts = true;
        try
        {
            // Extras use key 100 plus the index for macros and 2000 plus the index for presets.
            // For example, the macro at index 2 reads key 102. A missing key copies an empty
            // gesture, which clears that shortcut.
            for (var index = 0; index < ViewModel.Macros.Count; index++)
                CopyGesture(
                    extras.GetValueOrDefault(100 + index) ?? new ShortcutGesture(),
                    ViewModel.Macros[index].Shortcut);
            for (var index = 0; index < ViewModel.Presets.Count; index++)
                CopyGesture(
                    extras.GetValueOrDefault(2000 + index) ?? new ShortcutGesture(),
                    ViewModel.Presets[index].Shortcut);
            // With no hotkey service the emergency stop counts as available only in smoke tests.
            ViewModel.CommitHotkeys(settings, hotkeys?.EmergencyStopAvailable ?? ViewModel.IsSmokeTest);
        }
        finally { applyingShortcuts = false; }
    }

    /// <summary>
    /// Copies field by field so the destination object keeps its identity in the list.
    /// </summary>
    private static void CopyGesture(ShortcutGesture source, ShortcutGesture destination)
    {
        destination.Key = source.Key;
        destination.Modifiers = source.Modifiers;
    }

    public Task RunFromControllerAsync(string? target = null)
    {
        // Fields are checked only when starting, because a toggle during a busy session stops it
        // and needs no valid input.
        if (!ViewModel.IsBusy)
            EnsureValidFields();
        // With no target given, the controller's current page decides what runs.
        return ViewModel.ToggleRunAsync(target ?? ViewModel.ControllerPage);
    }

    public void ToggleFloating() => ViewModel.Settings.ShowFloating = !ViewModel.Settings.ShowFloating;

    private void UpdateFloating()
    {
        if (ViewModel.Settings.ShowFloating)
        {
            if (floating is null)
            {
                floating = new FloatingWindow(this);
                // Clearing the field lets UpdateFloating create a new window later, and the
                // refresh check then sees that the floating window is gone.
                floating.Closed += (_, _) => { floating = null; UpdateRefreshVisibility(); };
            }
            floating.Show();
        }
        else
            floating?.Hide();
        UpdateRefreshVisibility();
    }

    public void HideToTray()
    {
        if (tray is null) return;   // no tray, nothing to hide to
        Hide();
    }

    public void RestoreFromTray()
    {
        // Show comes before the state change so a hidden, minimized window comes back restored,
        // and Activate then brings it to the front.
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    public void ExitFromTray()
    {
        // Tells OnClosing to ignore close-to-tray for this close.
        exitRequested = true;
        Close();
    }

    public void ShowPointMarkers()
    {
        // Any earlier overlays are removed first, so repeated calls never stack markers.
        CloseMarkers();
        using var environment = new WindowsAutomationEnvironment();
        // Point positions are resolved against the configured target, and the labels count from 1
        // in list order.
        environment.Configure(ViewModel.Settings.Target);
        var resolved = ViewModel.State.Mouse.Points.Select((p, i) =>
            (Point: environment.ResolvePosition(p.X, p.Y), Index: i + 1)).ToArray();
        foreach (var screen in WinForms.Screen.AllScreens)
        {
            // Each screen gets an overlay only for the points inside its bounds. Screens without
            // points are skipped.
            var visible = resolved.Where(p => screen.Bounds.Contains(p.Point.X, p.Point.Y)).ToArray();
            if (visible.Length == 0) continue;
            var overlay = new MarkerOverlay(screen.Bounds, visible);
            markers.Add(overlay);
            overlay.Closed += (_, _) => markers.Remove(overlay);
            overlay.Show();
        }
    }

    private void CloseMarkers()
    {
        // Iterates over a copy because each overlay's Closed handler removes it from the list
        // during the loop.
        foreach (var overlay in markers.ToArray()) overlay.Close();
        markers.Clear();
    }

    /// <summary>
    /// Tears down overlays, the floating window and the tray. OnClosing calls it after the
    /// view-model shutdown.
    /// </summary>
    private void DisposeAdvanced()
    {
        CloseMarkers();
        floating?.Close();
        tray?.Dispose();
        tray = null;
    }

    public MainViewModel ViewModel { get; }

    private void TitleSettingsClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsCompact) ViewModel.Settings.CompactMode = false;
        OpenSettings();
    }
    public static string VersionLabel
        => "v" + (typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");
    private void TrayMinimizeClick(object sender, RoutedEventArgs e) => HideToTray();

    private void UpdateClick(object sender, RoutedEventArgs e)
        => global::RenteVan.Desktop.UpdateFlyout.Open(this, (FrameworkElement)sender);

    private readonly StringBuilder bindingErrors = new();
    private readonly TraceListener? bindingListener;
    /// <summary>
    /// In smoke-test mode a trace listener collects data-binding errors into bindingErrors.
    /// </summary>
    public MainWindow(bool smokeTest = false)
    {
        if (smokeTest)
        {
            bindingListener = new BindingTraceListener(bindingErrors);
            PresentationTraceSources.DataBindingSource.Listeners.Add(bindingListener);
        }
        ViewModel = new MainViewModel(smokeTest);
        // The theme reads settings, so it is created after the view model.
        theme = new ThemeService(ViewModel.Settings);
        InitializeComponent();
        // Restore last window placement.
        global::RenteVan.Desktop.WindowBounds.Attach(this);
        // In-app update requests ask for a clean tray exit.
        global::RenteVan.Desktop.AppUpdates.RequestRestart = ExitFromTray;
        // The data context is set after the placement and update hooks are attached, and before
        // InitializeAdvanced wires events that read the view model.
        DataContext = ViewModel;
        InitializeAdvanced();
        theme.Changed += ApplyTitleBarTheme;
        // A window that starts in compact mode gets its layout once loaded. Later IsCompact
        // changes are applied only after loading, in the handler below.
        Loaded += (_, _) => { if (ViewModel.IsCompact) ApplyLayout(); };
        SourceInitialized += OnSourceInitialized;
        Closing += OnClosing;
        ViewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(MainViewModel.IsCompact))
            {
                if (IsLoaded) ApplyLayout();
                return;
            }
            // On a page change the page content is built first, and then the matching navigation
            // button is checked so that button and page stay in step.
            if (args.PropertyName != nameof(MainViewModel.Page)) return;
            EnsurePageContent();
            switch (ViewModel.Page)
            {
                case "mouse": MouseNav.IsChecked = true; break;
                case "keyboard": KeyboardNav.IsChecked = true; break;
                case "macros": MacroNav.IsChecked = true; break;
                case "workbench": WorkbenchNav.IsChecked = true; break;
                case "settings": SettingsNav.IsChecked = true; break;
            }
        };
    }

    /// <summary>
    /// Runs once the native handle exists, which title-bar attributes, the message hook and hotkey
    /// registration all need.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var handle = new WindowInteropHelper(this).Handle;
        var immersiveDark = 2;
        // The title-bar theme is applied here because ApplyTitleBarTheme returns early while no
        // handle exists.
        ApplyTitleBarTheme();
        NativeMethods.DwmSetWindowAttribute(handle, 33, ref immersiveDark, sizeof(int));
        HwndSource.FromHwnd(handle)?.AddHook(ThemeWindowProc);
        // Smoke tests stop here, so no global hotkeys are registered and hotkeys stays null.
        if (ViewModel.IsSmokeTest)
            return;
        hotkeys = new HotkeyService(
            handle,
            ViewModel.Settings.Hotkeys,
            ViewModel.ExtraShortcuts());
        ViewModel.AttachWindow(
            handle,
            hotkeys.EmergencyStopAvailable,
            hotkeys.IsAssigned);
        // Registration failures are joined into a single notice, and the window still opens.
        if (hotkeys.Failures.Count > 0)
            ViewModel.Notice = string.Join(" ", hotkeys.Failures);
        // Each press goes through HandleAsync, so a thrown error stops the session and is reported
        // instead of escaping the event.
        hotkeys.Pressed += async key => await HandleAsync(async () =>
        {
            if (key == 10)
            {
                // Stop remains live even if the user changed routes.
                await ViewModel.StopAsync();
                return;
            }
            if (key == 11)
            {
                // The same key steps a waiting test and otherwise toggles pause.
                if (ViewModel.IsWaitingForStep) ViewModel.NextTestStep();
                else ViewModel.TogglePause();
                return;
            }
            // Recording toggles even when busy, and fields are checked only when starting from
            // idle.
            if (key == 9)
            {
                if (!ViewModel.IsBusy) EnsureValidFields();
                await ViewModel.ToggleRecordingAsync();
                return;
            }
            // While a session is active, any other shortcut stops it.
            if (ViewModel.IsBusy)
            {
                await ViewModel.StopAsync();
                return;
            }
            EnsureValidFields();
            // Keys 100 and above are run through RunShortcutAsync with that key as given.
            if (key >= 100)
            {
                await ViewModel.RunShortcutAsync(key);
                return;
            }
            // Key 6 runs the mouse page and key 7 the keyboard page. Every other remaining key
            // runs macros.
            var target = key switch
            {
                6 => "mouse",
                7 => "keyboard",
                _ => "macros"
            };
            await ViewModel.ToggleRunAsync(target);
        });
    }

    /// <summary>
    /// Returns zero in every case and marks only the restore message as handled, so all other
    /// messages keep their default processing.
    /// </summary>
    private IntPtr ThemeWindowProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == (int)NativeMethods.RestoreMessage)
        {
            RestoreFromTray();
            handled = true;
        }
        else if (message is 26 or 794)
            theme.RefreshSystemPreference();
        return IntPtr.Zero;
    }

    /// <summary>
    /// Sets the title bar to dark or light from the theme. It is also subscribed to theme.Changed,
    /// which can fire before the handle exists, hence the early return.
    /// </summary>
    private void ApplyTitleBarTheme()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        var dark = theme.IsDark ? 1 : 0;
        NativeMethods.DwmSetWindowAttribute(
            handle, 20, ref dark, sizeof(int));
    }

    private void ApplyLayout()
    {
        var work = SystemParameters.WorkArea;
        if (ViewModel.IsCompact)
        {
            // Compact mode shows only an automation page, so any other page switches to the
            // controller page.
            if (!ViewModel.IsAutomationPage) ViewModel.Page = ViewModel.ControllerPage;
            fullMaximized = WindowState == WindowState.Maximized;
            // A maximized window saves RestoreBounds, because its actual size would be the
            // maximized size.
            fullBounds = fullMaximized ? RestoreBounds : new Rect(Left, Top, ActualWidth, ActualHeight);
            WindowState = WindowState.Normal;
            MinWidth = 400; MinHeight = 420; Width = 440; Height = Math.Min(620, work.Height);
            // The compact window lines up with the right edge of the full window. For example,
            // with a 1920-wide work area and full bounds at Left 100 and Width 1260, Left becomes
            // 100 + 820 = 920. Math.Max keeps the upper bound from falling below the lower one,
            // which would make Math.Clamp throw on a small work area.
            Left = Math.Clamp(fullBounds.Left + Math.Max(0, fullBounds.Width - Width), work.Left, Math.Max(work.Left, work.Right - Width));
            Top = Math.Clamp(fullBounds.Top, work.Top, Math.Max(work.Top, work.Bottom - Height));
        }
        else
        {
            // Minimums are capped by the work area so the window still fits on small screens.
            MinWidth = Math.Min(1080, work.Width); MinHeight = Math.Min(740, work.Height);
            Width = Math.Clamp(fullBounds.Width > 0 ? fullBounds.Width : 1260, MinWidth, Math.Max(MinWidth, work.Width));
            Height = Math.Clamp(fullBounds.Height > 0 ? fullBounds.Height : 900, MinHeight, Math.Max(MinHeight, work.Height));
            Left = Math.Clamp(fullBounds.Left, work.Left, Math.Max(work.Left, work.Right - Width));
            Top = Math.Clamp(fullBounds.Top, work.Top, Math.Max(work.Top, work.Bottom - Height));
            // Maximize is applied last so the restored bounds above become the window's normal
            // bounds.
            if (fullMaximized) WindowState = WindowState.Maximized;
        }
    }

    private void Navigate(object sender, RoutedEventArgs e)
    {
        // Each navigation button carries its page name in its Tag.
        if (ViewModel is not null && sender is RadioButton { Tag: string page })
            ViewModel.Page = page;
    }

    private void WindowAction(object sender, RoutedEventArgs e)
    {
        switch ((sender as Button)?.Tag as string)
        {
            case "minimize": WindowState = WindowState.Minimized; break;
            case "maximize": WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; break;
            case "close": Close(); break;
        }
    }

    private async void OnAction(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string are handled, and the Tag selects the action.
        if (sender is not Button { Tag: string action }) return;
        await HandleAsync(async () =>
        {
            // A notice is session-local status, not data; removing the banner
            // does not change the active page, target, selection, or edits.
            if (action == "dismiss") { ViewModel.Notice = ""; return; }
            // Actions above the CanEdit check work even while editing is blocked. Those below it
            // change data and are skipped then.
            if (action == "tools") { OpenWorkbench(0); return; }
            if (action == "points") { OpenWorkbench(1); return; }
            if (action == "editor") { OpenWorkbench(2); return; }
            if (action == "shortcuts") { OpenSettings(1); return; }
            if (action == "testing") { OpenWorkbench(3); return; }
            if (action == "floating") { ToggleFloating(); return; }
            if (action == "tray") { HideToTray(); return; }
            if (action == "theme") { ViewModel.CycleTheme(); return; }
            if (action == "compact") { ViewModel.ToggleCompact(); return; }
            if (action == "pin") { ViewModel.Settings.AlwaysOnTop = !ViewModel.Settings.AlwaysOnTop; return; }
            if (action == "pause") { ViewModel.TogglePause(); return; }
            if (action == "expand-macros") { ViewModel.Settings.CompactMode = false; ViewModel.Page = "macros"; return; }
            if (action == "stop") { await ViewModel.StopAsync(); return; }
            if (action == "run")
            {
                if (!ViewModel.IsBusy) EnsureValidFields();
                await ViewModel.ToggleRunAsync();
                return;
            }
            if (action == "record")
            {
                if (!ViewModel.IsBusy) EnsureValidFields();
                await ViewModel.ToggleRecordingAsync();
                return;
            }
            if (!ViewModel.CanEdit) return;
            // A tag such as "rate-250" sets the interval to 250 ms. A suffix that is not a number
            // falls through to the switch, where nothing matches.
            if (action.StartsWith("rate-", StringComparison.Ordinal)
                && int.TryParse(action[5..], out var rate)) { ViewModel.ActiveConfig.IntervalMs = rate; return; }
            switch (action)
            {
                case "save-preset": EnsureValidFields(); ViewModel.SavePreset(); break;
                case "load-preset": ViewModel.LoadPreset(); break;
                case "delete-preset":
                    var preset = ViewModel.SelectedPreset;
                    // The confirmation defaults to No, and the preset is removed only on Yes.
                    if (preset is not null && MessageBox.Show(this, $"Delete preset '{preset.Name}'?", "Delete preset",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes) ViewModel.DeletePreset();
                    break;
                case "apply-hotkeys":
                    // Validate the draft before registering it.
                    Pulse.Core.Validation.Hotkeys(ViewModel.HotkeyDraft);
                    // With no registered hotkeys, smoke tests commit the draft directly and the
                    // normal app does nothing.
                    if (hotkeys is null && ViewModel.IsSmokeTest)
                    {
                        ViewModel.CommitHotkeys(ViewModel.HotkeyDraft, inputAvailable: true);
                        break;
                    }
                    if (hotkeys is null) break;
                    var ok = hotkeys.TryApply(ViewModel.HotkeyDraft, out var error);
                    ViewModel.UpdateEmergencyAvailability(hotkeys.EmergencyStopAvailable);
                    if (ok) ViewModel.CommitHotkeys(ViewModel.HotkeyDraft, hotkeys.EmergencyStopAvailable);
                    else ViewModel.Notice = error;
                    break;
                case "reset-hotkeys": ViewModel.ResetHotkeyDraft(); break;
                case "pick": await ViewModel.PickPositionAsync(); break;
                case "pick-step": await ViewModel.PickPositionAsync(true); break;
                case "go-macros": ViewModel.Page = "macros"; break;
                case "new-macro": ViewModel.NewMacro(); break;
                case "duplicate-macro": ViewModel.DuplicateMacro(); break;
                case "delete-macro":
                    var macro = ViewModel.SelectedMacro;
                    if (macro is not null && MessageBox.Show(this, $"Delete '{macro.Name}' and its steps?", "Delete macro",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes) ViewModel.DeleteMacro();
                    break;
                case "add-mouse": ViewModel.AddStep(StepKind.Mouse); break;
                case "add-key": ViewModel.AddStep(StepKind.Key); break;
                case "add-delay": ViewModel.AddStep(StepKind.Delay); break;
                case "add-move": ViewModel.AddStep(StepKind.Move); break;
                case "add-scroll": ViewModel.AddStep(StepKind.Scroll); break;
                case "add-text": ViewModel.AddStep(StepKind.Text); break;
                case "step-up": ViewModel.MoveStep(-1); break;
                case "step-down": ViewModel.MoveStep(1); break;
                case "duplicate-step": ViewModel.DuplicateStep(); break;
                case "remove-step": ViewModel.RemoveStep(); break;
                case "save": EnsureValidFields(); ViewModel.Save(); break;
                case "import":
                    // Capacity is checked before the dialog opens, so a full macro list throws
                    // before any file is picked.
                    ViewModel.EnsureMacroCapacity();
                    var imports = new Microsoft.Win32.OpenFileDialog { Filter = "Pulse macro (*.pulse.json;*.json)|*.pulse.json;*.json", Title = "Import a macro" };
                    if (imports.ShowDialog(this) == true)
                    {
                        var imported = StateStore.ImportMacro(imports.FileName);
                        ViewModel.Macros.Add(imported);
                        ViewModel.SelectedMacro = imported;
                        // Saving right away keeps the imported macro if the app closes. The notice
                        // asks for review because the steps came from an outside file.
                        ViewModel.Save(show: false);
                        ViewModel.Notice = $"Imported '{imported.Name}'. Review the steps before running it.";
                    }
                    break;
                case "export":
                    if (ViewModel.SelectedMacro is null) throw new ArgumentException("Select a macro to export.");
                    // Both the form fields and the macro itself must be valid before the save
                    // dialog appears.
                    EnsureValidFields(); Pulse.Core.Validation.Macro(ViewModel.SelectedMacro);
                    var exports = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter = "Pulse macro (*.pulse.json)|*.pulse.json",
                        DefaultExt = ".pulse.json",
                        FileName = SafeFileName(ViewModel.SelectedMacro.Name) + ".pulse.json",
                        Title = "Export macro"
                    };
                    if (exports.ShowDialog(this) == true) { StateStore.ExportMacro(ViewModel.SelectedMacro, exports.FileName); ViewModel.Notice = "Macro exported."; }
                    break;
                case "open-data":
                    Directory.CreateDirectory(ViewModel.StoragePath);
                    Process.Start(new ProcessStartInfo("explorer.exe", ViewModel.StoragePath) { UseShellExecute = true });
                    break;
            }
            // Step add, move and duplicate actions scroll the list so the selected step is
            // visible.
            if (action.StartsWith("add-", StringComparison.Ordinal) || action.StartsWith("step-", StringComparison.Ordinal) || action == "duplicate-step")
                StepList.ScrollIntoView(ViewModel.SelectedStep);
        });
    }

    /// <summary>
    /// Replaces each character that is not allowed in a file name with an underscore, so "a/b:c"
    /// becomes "a_b_c".
    /// </summary>
    private static string SafeFileName(string name)
        => new(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    /// <summary>
    /// Any failure stops the active session first and then reports the message, so an error never
    /// leaves a run going.
    /// </summary>
    private async Task HandleAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { await ViewModel.StopAsync(); ViewModel.ReportError(ex.Message); }
    }

    internal void EnsureValidFields()
    {
        // Throws instead of returning a flag, so HandleAsync reports the message and stops.
        if (UiValidation.HasErrors(this))
            throw new ArgumentException("One or more number fields are invalid. Correct the highlighted fields before starting.");
    }

    /// <summary>
    /// The first call always cancels the close. It either hides to the tray or awaits shutdown,
    /// then queues a new Close that passes once closeReady is set.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (closeReady) return;

        e.Cancel = true;
        // Close-to-tray applies only when the user did not choose Exit and the app is not in a
        // smoke test.
        if (ViewModel.Settings.CloseToTray && !exitRequested && !ViewModel.IsSmokeTest)
        {
            HideToTray();
            return;
        }

        // Every close path, including tray Exit, goes through the same
        // asynchronous safe-stop and state-write shutdown.
        if (closePending) return;

        closePending = true;

        await ViewModel.ShutdownAsync();
        DisposeAdvanced();
        // Hotkeys are disposed after the view-model shutdown, so they still work while that
        // shutdown runs.
        hotkeys?.Dispose();
        theme.Dispose();
        if (bindingListener is not null)
            PresentationTraceSources.DataBindingSource.Listeners.Remove(bindingListener);
        closeReady = true;
        Dispatcher.BeginInvoke(Close);
    }

    /// <summary>
    /// Renders an element at 96 DPI at its current actual size and writes it to a PNG file,
    /// overwriting any existing file at that path.
    /// </summary>
    private static void CaptureWindow(FrameworkElement window, string path)
    {
        var bitmap = new RenderTargetBitmap(
            (int)window.ActualWidth, (int)window.ActualHeight,
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = File.Create(path);
        encoder.Save(output);
    }

    /// <summary>
    /// Same PNG capture as CaptureWindow, applied to this window.
    /// </summary>
    private void Capture(string path)
    {
        var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = File.Create(path);
        encoder.Save(output);
    }

    /// <summary>
    /// Writes every non-null trace message into the shared builder, and WriteLine adds a line break
    /// after the message.
    /// </summary>
    private sealed class BindingTraceListener(StringBuilder output) : TraceListener
    {
        public override void Write(string? message)
        {
            if (message is not null) output.Append(message);
        }

        public override void WriteLine(string? message)
        {
            if (message is not null) output.AppendLine(message);
        }
    }
}
