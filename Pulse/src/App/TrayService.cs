/*
 * Owns the notification-area icon and its WPF context menu for the main window. Double-click
 * restores the window, and a right-click opens the menu on the window's dispatcher. While the menu
 * is open, a hook on its popup window closes it when that popup or the app loses activation.
 * Closing the menu removes the hook and posts a null message to the main window. The disposed flag
 * turns callbacks that are already queued into no-ops once Dispose has run.
 */
using Pulse.App.Native;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Forms;

namespace Pulse.App;

internal sealed class TrayService : IDisposable
{
    private readonly NotifyIcon icon;
    private readonly Icon drawing;
    private readonly TrayMenu menu;
    private HwndSource? popupSource;
    private bool disposed;

    public TrayService(MainWindow main)
    {
        using var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Pulse.ico")).Stream;
        drawing = new Icon(stream, 32, 32);
        menu = new TrayMenu(main);

        icon = new NotifyIcon { Icon = drawing, Text = "Pulse · Ready", Visible = true };
        // The icon's events arrive outside the WPF dispatcher, so the work is marshalled to the
        // main window's dispatcher and skipped if the service has been disposed since.
        icon.DoubleClick += (_, _) => main.Dispatcher.BeginInvoke(() => { if (!disposed) main.RestoreFromTray(); });
        icon.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Right)
            {
                main.Dispatcher.BeginInvoke(ShowMenu);
            }
        };

        // The popup's HwndSource exists only once the menu is open. Bringing it to the foreground
        // means that clicking elsewhere deactivates it, and that deactivation reaches
        // PopupMessage.
        menu.Opened += (_, _) =>
        {
            if (PresentationSource.FromVisual(menu) is HwndSource source)
            {
                popupSource = source;
                source.AddHook(PopupMessage);
                NativeMethods.SetForegroundWindow(source.Handle);
            }
        };
        menu.Closed += (_, _) =>
        {
            const uint WM_NULL = 0;
            popupSource?.RemoveHook(PopupMessage);
            popupSource = null;
            // A handle of 0 means the main window has no native window yet, so the post is
            // skipped.
            var owner = new WindowInteropHelper(main).Handle;
            if (owner != 0)
            {
                NativeMethods.PostMessage(owner, WM_NULL, 0, 0);
            }
        };
    }

    /// <summary>
    /// The tooltip text is cut to 63 characters. The 8-character "Pulse · " prefix leaves room for
    /// 55 characters of status.
    /// </summary>
    public void SetStatus(string status) =>
        icon.Text = ("Pulse · " + status)[..Math.Min(63, ("Pulse · " + status).Length)];

    internal void ShowMenu()
    {
        if (!disposed)
        {
            menu.IsOpen = true;
        }
    }

    internal TrayMenu Menu => menu;

    private IntPtr PopupMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const uint WA_INACTIVE = 0;
        const int WM_ACTIVATE = 0x0006;
        const int WM_ACTIVATEAPP = 0x001C;
        // A low word of wParam equal to WA_INACTIVE means this window is losing activation.
        // WM_ACTIVATEAPP with a zero wParam means the whole app is.
        if ((message == WM_ACTIVATE && (((int)wParam & 0xFFFF) == WA_INACTIVE)) ||
            (message == WM_ACTIVATEAPP && wParam == IntPtr.Zero))
        {
            // The close is deferred and checks that the handle still belongs to the current popup,
            // so a late message from an earlier popup cannot close a newer one.
            menu.Dispatcher.BeginInvoke(() => { if (popupSource?.Handle == hwnd) menu.IsOpen = false; });
        }

        // The handled flag is left unset, so the popup still processes the message normally.
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        // The flag is set first so that any queued restore or menu callbacks see it and do
        // nothing.
        disposed = true;
        menu.IsOpen = false;
        icon.Visible = false;
        icon.Dispose();
        drawing.Dispose();
    }
}
